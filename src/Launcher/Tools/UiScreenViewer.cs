#nullable enable annotations
#nullable disable warnings

// Allow Godot's source generator to see implicit usings.
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Threading.Tasks;
global using Godot;
using System.IO;
using Godot;
using Peldelix.Core;
using Peldelix.Ui;
using Environment = System.Environment;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Shows a presentation's UI screens one at a time, as the build placed them, with switches in
/// the environment that report what the file wrote and what was built from it.
///
/// `PELDELIX_UI_SHOT=path.png` captures a frame and quits, for inspecting rendering from a terminal;
/// `PELDELIX_UI_SHOT_ALL=dir` captures every screen into a directory and quits.
/// </summary>
public partial class UiScreenViewer : Engine_UiPresentationHost
{
    private Label _status = null!;

    // Starts true unless PELDELIX_UI_BOOK=0: the book plays the screen's owners over the file's layout.
    private bool _book = Environment.GetEnvironmentVariable("PELDELIX_UI_BOOK") != "0";
    private int _owner = -1;
    private string _bookLine = string.Empty;
    private string _statusBase = string.Empty;

    public override void _Ready()
    {
        // The status label is optional, and every use checks _status for null.
        _status = GetNodeOrNull<Label>("%Status")!;
        if (StartScreen.Length == 0)
        {
            // The default applies only when the scene left StartScreen empty; PELDELIX_UI_SCREEN
            // can still replace it in OnLoaded.
            StartScreen = "menubox";
        }

        base._Ready();
    }

    protected override void OnLoaded()
    {
        DumpFontAtlasIfRequested();
        // A missing or non-integer value leaves SceneSlide as it was.
        if (int.TryParse(Environment.GetEnvironmentVariable("PELDELIX_UI_SCENE_SLIDE"), out int sceneSlide))
        {
            SceneSlide = sceneSlide;
        }

        if (Environment.GetEnvironmentVariable("PELDELIX_UI_LIST") == "1")
        {
            GD.Print("[ui] screens: " + string.Join(", ", ScreenNames));
        }

        // Any set value replaces the start screen, including an empty one.
        string? requested = Environment.GetEnvironmentVariable("PELDELIX_UI_SCREEN");
        if (requested != null)
        {
            StartScreen = requested;
        }

        // The dumps below read CurrentScreen, and each returns without output when it is null.
        base.OnLoaded();
        DumpElementCountsIfRequested();
        DumpAttributesIfRequested();
        DumpBindingsIfRequested();
        DumpMenuIfRequested();
        DumpTreeIfRequested();
        // CaptureIfRequested is async void: OnLoaded returns at its first await, and the capture
        // finishes on later frames.
        CaptureIfRequested();
    }

    private Engine_UiScreenStand? _stand;

    // False while the current screen has no book, so the last stood book is neither ticked nor
    // allowed to hide the flat tree.
    private bool _stood;

    /// <summary>
    /// Stands the book for a screen when book mode is on and the screen has a template; otherwise
    /// hides any book and shows the flat tree the build made.
    /// </summary>
    private void StandBook(Engine_UiScreen screen)
    {
        // One stand is created on first use and kept across screens.
        _stand ??= new Engine_UiScreenStand(this);

        // A screen with no template has no book: the file's own layout is shown instead.
        _owner = -1;
        Engine_UiScreenTemplate? template = _book ? Engine_UiTemplates.ScreenFor(screen.Name) : null;

        if (template == null)
        {
            // IsInstanceValid skips a book or tree that has already been freed.
            if (_stand.Book is { } book && GodotObject.IsInstanceValid(book))
            {
                book.Visible = false;
            }
            if (MirrorTree is { } mirror && GodotObject.IsInstanceValid(mirror))
            {
                mirror.Visible = true;
            }
            _stood = false;
            _bookLine = _book
                ? "book: this presentation has no screen template — the file's layout is shown"
                : "file layout (B: book)";
            return;
        }

        _stand.Stand(template.ScreenId);
        _stood = true;
        _bookLine = $"book: screen {template.ScreenId} '{template.Name}'";
    }

    public override void _Process(double delta)
    {
        base._Process(delta);

        // A ScreenId of uint.MaxValue means no book screen is stood, so there is nothing to tick
        // or report.
        if (!_book || _stand == null || !_stood || _stand.ScreenId == uint.MaxValue)
        {
            return;
        }

        // The flat tree is hidden once the book is up.
        if (MirrorTree is { } mirrored && GodotObject.IsInstanceValid(mirrored)
            && mirrored.Visible && _stand.Book != null)
        {
            mirrored.Visible = false;
        }

        _stand.Tick();

        if (_status != null && _stand.Book is { } book)
        {
            var owners = _stand.Owners();
            // Which slide the selected owner is set to — the rest slide or a named one.
            string slideReport = _owner < 0 || _owner >= owners.Count
                ? string.Empty
                : $"   [{owners[_owner].Path}#{owners[_owner].Ordinal}: "
                    + (_stand.Slides.TryGetValue("#" + owners[_owner].Ordinal, out int slide) && slide > 0
                       && slide <= owners[_owner].SlideNames.Count
                        ? $"slide {slide} '{owners[_owner].SlideNames[slide - 1]}' stated]"
                        : "rest slide]");
            // While the book is up, the status is rebuilt every frame from the last report plus
            // the book lines.
            _status.Text = $"{_statusBase}\n{_bookLine}"
                + $"   speed {book.PlaybackSpeed:0.##}"
                + $"   {(_stand.PlayEntries ? "openers play" : "entries wait (as the walk leaves them)")}{slideReport}\n"
                + $"B book/file · R replay · P pause · F step · O openers · Tab component · , . slide · 0 clear";
        }
    }

    protected override void OnScreenShown(
        Engine_UiScreen screen,
        Engine_UiSceneBuilder builder,
        Camera3D camera)
    {
        StandBook(screen);

        DriveValuesIfRequested(screen, builder);
        DumpWidescreenIfRequested(screen, builder);
        DumpSlides(screen);
        DumpQuads(screen);
        DumpSliceGeometry();
        DumpTextureIfRequested();
        DumpTextureFailures();

        Report(
            $"[{CurrentIndex + 1}/{ScreenNames.Count}] {screen.Name}   {screen.CanvasWidth}x{screen.CanvasHeight}\n"
            + $"quads {builder.QuadsBuilt} (degenerate {builder.DegenerateQuads})   "
            + $"textures {builder.TexturesResolved}   "
            + $"masked {builder.MasksApplied}   "
            + $"detail {builder.DetailQuads}"
            + (builder.DetailMapsMissing > 0 ? $" ({builder.DetailMapsMissing} MISSING)" : "") + "   "
            + $"text {builder.TextsBuilt} ({builder.TextGlyphsBuilt} glyphs)   "
            + $"camera {camera.Name}\n"
            + "left/right: change screen");
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only presses are handled. Godot also reports key repeats as pressed, so holding an arrow
        // keeps stepping through screens.
        if (ScreenNames.Count == 0 || @event is not InputEventKey { Pressed: true } key)
        {
            return;
        }

        // Book keys are tried before the arrows. A key that BookKey declines falls through to the
        // arrow switch and is ignored there when it is not an arrow.
        if (BookKey(key.Keycode))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        int direction = key.Keycode switch
        {
            Key.Right or Key.Down => 1,
            Key.Left or Key.Up => -1,
            _ => 0,
        };
        if (direction == 0)
        {
            return;
        }

        // Count is added before the modulo because C# keeps the sign of a negative left operand;
        // with 5 screens at index 0, Left gives (0 - 1 + 5) % 5 = 4, wrapping to the last screen.
        Show((CurrentIndex + direction + ScreenNames.Count) % ScreenNames.Count);
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Driving a walk by hand: B toggles book and raw file, P pauses or resumes, F steps one
    /// frame, R starts over, O opens or closes every owner's entries, Tab moves through the
    /// owners, , . step the selected owner's slide, and 0 clears the slides that were set.
    /// </summary>
    private bool BookKey(Key key)
    {
        if (key == Key.B)
        {
            _book = !_book;
            // Re-showing the same index applies the new mode to the current screen.
            Show(CurrentIndex);
            return true;
        }

        // Every key below needs book mode and a book that has come up.
        if (!_book || _stand?.Book is not { } book)
        {
            return false;
        }

        var owners = _stand.Owners();
        switch (key)
        {
            case Key.P:
                // Any nonzero speed pauses, and resuming always restores speed 1.
                book.PlaybackSpeed = book.PlaybackSpeed > 0d ? 0d : 1d;
                return true;
            case Key.F:
                book.StepPlayback(33L);
                return true;
            case Key.R:
                _stand.Replay();
                return true;
            case Key.O:
                _stand.PlayEntries = !_stand.PlayEntries;
                // The book restarts so the new opener setting applies from the start of the walk.
                _stand.Replay();
                return true;
            case Key.Tab:
                // Tab cycles 0, 1, 2, 0 through three owners, and leaves nothing selected when
                // there are none.
                _owner = owners.Count == 0 ? -1 : (_owner + 1) % owners.Count;
                return true;
            case Key.Period or Key.Comma:
                if (_owner >= 0 && _owner < owners.Count)
                {
                    var owner = owners[_owner];
                    string ownerKey = "#" + owner.Ordinal;
                    // An owner with no stated slide counts as slide 1, so the first step with '.'
                    // goes to slide 2. The result is held between 1 and the owner's slide count.
                    int current = _stand.Slides.TryGetValue(ownerKey, out int c) ? c : 1;
                    int next = Math.Clamp(current + (key == Key.Period ? 1 : -1), 1, owner.SlideNames.Count);
                    _stand.Slides[ownerKey] = next;
                    return true;
                }
                // With no owner selected, the slide keys report unhandled.
                break;
            case Key.Key0:
                // Clearing every stated slide returns all owners to their rest slide.
                _stand.Slides.Clear();
                return true;
        }

        return false;
    }

    /// <summary>
    /// PELDELIX_UI_ELEMENTS=1: how many elements the file holds, how many distinct name hashes they
    /// carry, how many of them are spatial, and how many slides the file has.
    /// </summary>
    private void DumpElementCountsIfRequested()
    {
        if (Environment.GetEnvironmentVariable("PELDELIX_UI_ELEMENTS") != "1"
            || CurrentScreen is not { } screen)
        {
            return;
        }

        var distinct = new HashSet<uint>();
        int spatial = 0;
        foreach (var element in screen.Document.Elements)
        {
            distinct.Add(element.NameHash);
            if (Engine_UiScreen.IsSpatial(element.Type))
            {
                spatial++;
            }
        }

        // When unique-hashes is lower than elements, some elements share a name hash.
        GD.Print($"[ui] elements={screen.Document.Elements.Length} "
            + $"unique-hashes={distinct.Count} spatial={spatial} "
            + $"slides={screen.Document.Slides.Length}");
    }

    /// <summary>
    /// PELDELIX_UI_ATTRS=name: list one attribute's value on every element that carries it, as the
    /// file states it (PELDELIX_UI_ATTRS=* lists every attribute) — the way to put an authored layout
    /// number next to the built one when only the built one is on the screen.
    /// </summary>
    private void DumpAttributesIfRequested()
    {
        string? name = Environment.GetEnvironmentVariable("PELDELIX_UI_ATTRS");
        if (string.IsNullOrEmpty(name) || CurrentScreen is not { } screen)
        {
            return;
        }

        var document = screen.Document;
        bool all = name == "*";
        // Attributes are matched by the id hashed from the name; with "*" the id is never
        // compared.
        uint id = all ? 0 : Engine_GameHash.AttributeId(name);
        int shown = 0;
        for (int ordinal = 0; ordinal < document.Elements.Length; ordinal++)
        {
            foreach (var attribute in document.Elements[ordinal].Attributes)
            {
                if (!all && attribute.Id != id)
                {
                    continue;
                }

                string value = attribute.Type switch
                {
                    BgfValueType.String => "\"" + document.GetString(attribute.AsStringIndex()) + "\"",
                    BgfValueType.Float => attribute.AsFloat().ToString("0.####"),
                    BgfValueType.Bool => attribute.AsBool().ToString(),
                    _ => attribute.AsInt().ToString(),
                };
                // Screen nodes are read by the same ordinal as the document's elements.
                GD.Print($"[ui-attr] element {ordinal,5} {screen.Nodes[ordinal].Name,-32} "
                    + $"{Engine_BgfAttributeNames.Describe(attribute.Id),-18} {value}");
                shown++;
            }
        }

        GD.Print($"[ui-attr] '{name}' matched {shown} attribute(s) across {document.Elements.Length} elements");
    }

    /// <summary>
    /// PELDELIX_UI_METERS=44 or PELDELIX_UI_METERS=name=60,other=20 drives live-value meters, and
    /// PELDELIX_UI_TEXTS=1 drives live texts. The two are separate because a value is not always a
    /// percentage — a bound text may be any string.
    /// </summary>
    private void DriveValuesIfRequested(Engine_UiScreen screen, Engine_UiSceneBuilder builder)
    {
        string? spec = Environment.GetEnvironmentVariable("PELDELIX_UI_METERS");
        bool driveTexts = Environment.GetEnvironmentVariable("PELDELIX_UI_TEXTS") == "1";
        if (spec == null && !driveTexts)
        {
            return;
        }

        var bindings = Engine_UiBindings.Read(screen.Document);
        if (bindings.All.Count == 0)
        {
            GD.Print($"[ui-drive] '{screen.Name}' carries no live-value bindings — nothing to drive");
            return;
        }

        var live = new Engine_UiLiveValues { Theme = Theme };
        live.Bind(screen.Document, bindings, builder.ByOrdinal);

        var percents = new Dictionary<uint, float>();
        if (spec != null)
        {
            // A bare number drives every meter on the screen at the same percentage.
            if (float.TryParse(spec, out float flat))
            {
                foreach (var (_, nameHash) in bindings.Names(Engine_UiBindings.Kind.Meter))
                {
                    percents[nameHash] = flat;
                }
            }
            else
            {
                foreach (string part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // The split keeps at most two parts, so anything after a second '=' stays in
                    // the value and fails to parse. The name is trimmed and hashed with Fnv1 to
                    // match the binding name hashes.
                    string[] pair = part.Split('=', 2);
                    if (pair.Length == 2 && float.TryParse(pair[1], out float value))
                    {
                        percents[Engine_GameHash.Fnv1(pair[0].Trim())] = value;
                    }
                    else
                    {
                        GD.PushWarning($"[ui-drive] cannot read '{part}' as name=percent");
                    }
                }
            }
        }

        var texts = new Dictionary<uint, string>();
        if (driveTexts)
        {
            foreach (var (name, nameHash) in bindings.Names(Engine_UiBindings.Kind.Text))
            {
                // Each bound text is driven with its own binding name, so the screen shows which
                // name feeds which text.
                texts[nameHash] = name;
            }
        }

        live.Apply(percents, texts);
        // Only the percentages are passed to Describe; texts are left out of the description.
        GD.Print("[ui-drive] " + live.Describe(percents, null));

        // What the meter did to its bar, so a flat one can be told apart from a grown one.
        foreach (var (name, nameHash, fill, full) in live.Bars)
        {
            // Only bars named in the percentages, and only those with a fill node, are reported.
            if (!percents.ContainsKey(nameHash) || fill == null)
            {
                continue;
            }

            // The basis column lengths are the bar's scale on each axis, and a determinant of 0
            // means at least one axis collapsed to nothing.
            var basis = fill.Transform.Basis;
            GD.Print($"[ui-drive]   {name,-22} {percents[nameHash],6:0.#}%  fill='{fill.Name}' "
                + $"full={full:0.###}  cols=({basis.X.Length():0.###}, {basis.Y.Length():0.###}, {basis.Z.Length():0.###}) "
                + $"det={basis.Determinant():0.####}  "
                + $"visible={fill.IsVisibleInTree()}  world={fill.GlobalPosition}");
        }
    }

    private void DumpWidescreenIfRequested(Engine_UiScreen screen, Engine_UiSceneBuilder builder)
    {
        if (Environment.GetEnvironmentVariable("PELDELIX_UI_WIDE") != "1")
        {
            return;
        }

        var widescreen = Engine_UiWidescreen.Read(screen.Document);
        GD.Print("[ui-wide] " + widescreen.Describe());

        // Positions are recorded before Apply so the report after it can print each override as
        // before -> after. Overrides whose ordinal is past the built list, or whose node was not
        // built, are skipped in both passes.
        var before = new Dictionary<int, Vector3>();
        foreach (var overridden in widescreen.Overrides)
        {
            if (overridden.ParentOrdinal < builder.ByOrdinal.Length
                && builder.ByOrdinal[overridden.ParentOrdinal] is { } node)
            {
                before[overridden.ParentOrdinal] = node.Position;
            }
        }

        int moved = widescreen.Apply(builder);
        GD.Print($"[ui-wide] applied to {moved} element(s)");

        if (Built != null)
        {
            Engine_UiWidescreen.ApplyNamedFixups(Built, out string namedReport);
            GD.Print(namedReport.Length > 0
                ? "[ui-wide] " + namedReport
                : "[ui-wide] this screen carries none of hudpositioningandscaling.lua's named fixups, " +
                  "which is expected for anything but the HUD");
        }

        foreach (var overridden in widescreen.Overrides)
        {
            if (overridden.ParentOrdinal < builder.ByOrdinal.Length
                && builder.ByOrdinal[overridden.ParentOrdinal] is { } node
                && before.TryGetValue(overridden.ParentOrdinal, out var originalPosition))
            {
                GD.Print($"[ui-wide]   {node.Name,-24} {originalPosition} -> {node.Position}"
                    + (overridden.ScaleX is { } sx ? $"  scale.x={sx:0.###}" : string.Empty));
            }
        }
    }

    /// <summary>
    /// PELDELIX_UI_TREE=name: report every node whose name matches, and everything beneath it, with
    /// the values a fix to its layout has to account for — its position, scale, pivot, opacity,
    /// whether it is hidden, and the quad or text it carries.
    /// </summary>
    private void DumpTreeIfRequested()
    {
        string? wanted = Environment.GetEnvironmentVariable("PELDELIX_UI_TREE");
        if (string.IsNullOrEmpty(wanted) || CurrentScreen is not { } screen)
        {
            return;
        }

        int reported = 0;
        foreach (var match in screen.Nodes)
        {
            // Names match without regard to case. Every match gets its own subtree, so a match
            // nested inside another match is printed twice.
            if (!string.Equals(match.Name, wanted, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            reported++;
            GD.Print($"[ui-tree] --- match {reported}: '{match.Name}' #{match.Ordinal}, parent "
                + $"'{match.Parent?.Name ?? "(root)"}' ---");
            Walk(match, 0);
        }

        GD.Print($"[ui-tree] '{wanted}' matched {reported} element(s)");

        void Walk(UiNode node, int depth)
        {
            // Each level of depth indents by two spaces.
            string indent = new(' ', depth * 2);
            string quad = node.Quad is { } q
                ? $"  quad u[{q.UMin:0.###}..{q.UMax:0.###}] v[{q.VMin:0.###}..{q.VMax:0.###}]"
                  + $" rgb({q.R:0.##},{q.G:0.##},{q.B:0.##})"
                : node.Text != null ? "  text" : string.Empty;

            GD.Print($"[ui-tree] {indent}{node.Name,-22} #{node.Ordinal,-5} "
                + $"pos({node.PositionX,8:0.##},{node.PositionY,8:0.##},{node.PositionZ,7:0.##}) "
                + $"scale({node.ScaleX,7:0.####},{node.ScaleY,7:0.####}) "
                + $"pivot({node.PivotX,6:0.##},{node.PivotY,6:0.##}) "
                + $"op {node.Opacity,3:0} {(node.Visible ? " " : "OFF")}{quad}");

            foreach (var child in node.Children)
            {
                Walk(child, depth + 1);
            }
        }
    }

    /// <summary>
    /// PELDELIX_UI_MENU=1: list the screen's menu buttons with the element each title comes from and
    /// the text the file wrote for it, then the menu's cloning and its movie slots.
    /// </summary>
    private void DumpMenuIfRequested()
    {
        if (Environment.GetEnvironmentVariable("PELDELIX_UI_MENU") != "1"
            || CurrentScreen is not { } screen)
        {
            return;
        }

        IReadOnlyList<Engine_ExpandableMenuItems.Button> buttons = Engine_ExpandableMenuItems.Read(screen);
        foreach (var button in buttons)
        {
            GD.Print($"[ui-menu] {button.Name,-20} element {button.Ordinal,5}  "
                + $"Icon/Title {button.TitleOrdinal,5}  authored \"{button.Authored}\"");
        }
        GD.Print("[ui-menu] " + Engine_ExpandableMenuItems.Describe(buttons));
        GD.Print("[ui-wheel] " + Engine_UiMenuCloning.Describe(screen.MenuCloning));

        // Movie slots as the file writes them.
        foreach (var slot in screen.MovieSlots)
        {
            GD.Print($"[ui-movie] element {slot.Ordinal,5} {slot.Name,-32} \"{slot.AuthoredPath}\"");
        }
    }

    /// <summary>
    /// Says how many textures the run could not read, and which they were, because a screen drawn
    /// over a missing texture looks like a layout fault until the asset path is established.
    /// </summary>
    private void DumpTextureFailures()
    {
        var textures = Textures;
        if (textures is null || textures.Failures.Count == 0)
        {
            return;
        }

        foreach (var (path, message) in textures.Failures)
        {
            GD.Print("[ui-tex] " + path + ": " + message);
        }
        GD.Print($"[ui-tex] {textures.Failures.Count} texture(s) failed, {textures.Loaded} loaded");
    }

    /// <summary>
    /// PELDELIX_UI_BINDINGS=1: list the live-value bindings the file writes, each with its name,
    /// hash and element, so a value that maps to no node in the build can be traced.
    /// </summary>
    private void DumpBindingsIfRequested()
    {
        if (Environment.GetEnvironmentVariable("PELDELIX_UI_BINDINGS") != "1"
            || CurrentScreen is not { } screen)
        {
            return;
        }

        var bindings = Engine_UiBindings.Read(screen.Document);
        foreach (var binding in bindings.All)
        {
            GD.Print($"[ui-bind] {binding.Kind,-12} {binding.Name,-24} 0x{binding.NameHash:X8} "
                + $"element {binding.ElementOrdinal,5} {binding.ElementName}");
        }
        // Every bound name, kind by kind, with how many elements each one drives.
        foreach (var (kind, attributeName) in Engine_UiBindings.Attributes)
        {
            foreach (var (name, nameHash) in bindings.Names(kind))
            {
                GD.Print($"[ui-bind] {kind} '{name}' 0x{nameHash:X8} drives {bindings.Elements(kind, nameHash).Count} element(s)");
            }
        }
        GD.Print(bindings.Describe());
    }

    /// <summary>
    /// PELDELIX_FONT_DUMP=dir writes each size bucket's atlas out as a PNG before anything else
    /// happens, so what the atlas actually contains can be looked at directly.
    /// </summary>
    private void DumpFontAtlasIfRequested()
    {
        string? directory = Environment.GetEnvironmentVariable("PELDELIX_FONT_DUMP");
        if (string.IsNullOrEmpty(directory) || Fonts == null)
        {
            return;
        }

        DirAccess.MakeDirRecursiveAbsolute(directory);
        foreach (int size in new[] { 12, 18, 24 })
        {
            if (Fonts.For(size) is not var (font, scale))
            {
                continue;
            }

            var image = font.Atlas.GetImage();
            // Image.GetPixel and SavePng need uncompressed data, so a compressed atlas is
            // decompressed before it is sampled or written.
            if (image.IsCompressed())
            {
                image.Decompress();
            }

            // The alpha and brightness ranges the atlas holds, sampled every fourth pixel.
            float minAlpha = 1f, maxAlpha = 0f, minLuma = 1f, maxLuma = 0f;
            for (int y = 0; y < image.GetHeight(); y += 4)
            {
                for (int x = 0; x < image.GetWidth(); x += 4)
                {
                    var pixel = image.GetPixel(x, y);
                    float luma = Mathf.Max(pixel.R, Mathf.Max(pixel.G, pixel.B));
                    minAlpha = Mathf.Min(minAlpha, pixel.A);
                    maxAlpha = Mathf.Max(maxAlpha, pixel.A);
                    minLuma = Mathf.Min(minLuma, luma);
                    maxLuma = Mathf.Max(maxLuma, luma);
                }
            }

            string name = $"{Engine_UiFontLibrary.BucketFor(size)}".ToLowerInvariant();
            string path = Path.Combine(directory, "font_" + name + ".png");
            GD.Print($"font {name} (size {size} -> scale {scale:F3}): {image.GetWidth()}x{image.GetHeight()} {image.GetFormat()}  "
                + $"alpha [{minAlpha:F2}..{maxAlpha:F2}]  luma [{minLuma:F2}..{maxLuma:F2}]  "
                + $"lineHeight={font.Font.LineHeight} cellHeight={font.Font.CellHeight} "
                + $"glyphs={font.Font.GlyphCount}");
            GD.Print(image.SavePng(path) == Error.Ok ? "  wrote " + path : "  save failed");
        }
    }

    /// <summary>
    /// PELDELIX_UI_SHOT_ALL=dir captures every screen into the directory; PELDELIX_UI_SHOT=path.png
    /// captures the current one. Either way the tool quits afterwards.
    /// </summary>
    private async void CaptureIfRequested()
    {
        string? directory = Environment.GetEnvironmentVariable("PELDELIX_UI_SHOT_ALL");
        if (!string.IsNullOrEmpty(directory))
        {
            await CaptureEveryScreen(directory);
            return;
        }

        string? target = Environment.GetEnvironmentVariable("PELDELIX_UI_SHOT");
        if (string.IsNullOrEmpty(target))
        {
            return;
        }

        // Two post-draw frames pass before the viewport texture is read, so the image comes from
        // frames drawn after the screen was set up.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await SettleBook();
        Error error = GetViewport().GetTexture().GetImage().SavePng(target);
        GD.Print(error == Error.Ok ? "wrote " + target : $"screenshot failed: {error}");
        // The tool quits with code 0 even when the save failed; only the printed line tells the
        // two cases apart.
        GetTree().Quit(0);
    }

    /// <summary>
    /// Waits for the book to come up (at most ten seconds) and then lets it play for
    /// PELDELIX_UI_SHOT_DELAY_MS milliseconds, 1500 by default, before a capture.
    /// </summary>
    private async Task SettleBook()
    {
        // When book mode is off or no book screen was stood, the capture proceeds at once.
        if (!_book || _stand == null || _stand.ScreenId == uint.MaxValue)
        {
            return;
        }

        // Waiting for the book stops after 10000 ms. If the book never appears, the play delay
        // below still runs and the capture happens anyway.
        ulong start = Time.GetTicksMsec();
        while (_stand.Book == null && Time.GetTicksMsec() - start < 10000)
        {
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        }

        // When the value is unset or does not parse, the delay is 1500 ms; 0 captures as soon as
        // the book is up.
        ulong delay = ulong.TryParse(Environment.GetEnvironmentVariable("PELDELIX_UI_SHOT_DELAY_MS"), out ulong parsed)
            ? parsed
            : 1500;
        start = Time.GetTicksMsec();
        while (Time.GetTicksMsec() - start < delay)
        {
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        }
    }

    private async Task CaptureEveryScreen(string directory)
    {
        DirAccess.MakeDirRecursiveAbsolute(directory);
        for (int index = 0; index < ScreenNames.Count; index++)
        {
            Show(index);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            await SettleBook();

            Image image = GetViewport().GetTexture().GetImage();
            // The index is padded to two digits so files sort in screen order up to 99 screens,
            // e.g. index 3 gives "03_menubox.png".
            string path = Path.Combine(directory, $"{index:D2}_{ScreenNames[index]}.png");
            // A failed save is logged and the loop moves on to the next screen.
            if (image.SavePng(path) != Error.Ok)
            {
                GD.PrintErr("screenshot failed: " + path);
            }
        }

        GD.Print($"captured {ScreenNames.Count} screens to {directory}");
        GetTree().Quit(0);
    }

    /// <summary>
    /// PELDELIX_UI_SLIDES set: the slide collections the screen carries, grouped by owner, with each
    /// entry's animation tracks and the commands it writes.
    /// </summary>
    private void DumpSlides(Engine_UiScreen screen)
    {
        if (Environment.GetEnvironmentVariable("PELDELIX_UI_SLIDES") == null)
        {
            return;
        }

        var document = screen.Document;
        var byOwner = new Dictionary<int, List<BgfSlide>>();
        foreach (var slide in document.Slides)
        {
            // Slides are grouped by owner ordinal, and owners print in ascending order.
            if (!byOwner.TryGetValue(slide.OwnerElement, out var collections))
            {
                byOwner[slide.OwnerElement] = collections = new List<BgfSlide>();
            }
            collections.Add(slide);
        }

        GD.Print($"slides for {screen.Name}: {document.Slides.Length} across {byOwner.Count} owners");
        foreach (var (owner, collections) in byOwner.OrderBy(pair => pair.Key))
        {
            // An owner ordinal outside the node list is printed as a bare number.
            string element = owner >= 0 && owner < screen.Nodes.Length
                ? screen.Nodes[owner].Name : $"<ordinal {owner}>";
            GD.Print($"  owner {owner} ({element}) — {collections.Count} slide(s)");

            foreach (var slide in collections)
            {
                int active = slide.Entries.Count(entry => entry.Active);
                int commands = slide.Entries.Sum(entry => entry.CommandCount);
                int events = slide.Entries.Sum(entry => entry.EventCount);
                GD.Print($"      {(slide.IsMaster ? "*" : " ")} {slide.Name,-28} {slide.Entries.Length,4} entries, {active,4} on, "
                    + $"{commands,5} commands, {events,4} events");

                foreach (var entry in slide.Entries)
                {
                    // The tracks this entry switches on, with their keys.
                    foreach (int track in entry.ActivatedAnimations ?? Array.Empty<int>())
                    {
                        if (track < 0 || track >= document.Animations.Length)
                        {
                            continue;
                        }
                        var animation = document.Animations[track];
                        string trackElement = animation.ElementOrdinal >= 0
                            && animation.ElementOrdinal < screen.Nodes.Length
                                ? screen.Nodes[animation.ElementOrdinal].Name
                                : $"<{animation.ElementOrdinal}>";
                        string keys = string.Join(" ", animation.Keys.Select(
                            key => $"{key.Time:0.###}:{key.Value:0.###}"));
                        GD.Print($"          {(entry.Active ? "on " : "off")} {trackElement,-18} {Engine_BgfAttributeNames.Describe(animation.AttributeId),-16} track      [{keys}]");
                    }

                    if (entry.CommandCount == 0)
                    {
                        continue;
                    }

                    string target = entry.ElementOrdinal >= 0 && entry.ElementOrdinal < screen.Nodes.Length
                        ? screen.Nodes[entry.ElementOrdinal].Name : $"<{entry.ElementOrdinal}>";
                    foreach (var command in entry.Commands)
                    {
                        string value = command.Type switch
                        {
                            BgfValueType.Float => command.AsFloat().ToString("0.####"),
                            BgfValueType.Bool => command.AsBool().ToString(),
                            BgfValueType.String => $"str[{command.AsStringIndex()}]",
                            _ => command.AsInt().ToString(),
                        };
                        GD.Print($"          {(entry.Active ? "on " : "off")} {target,-18} {Engine_BgfAttributeNames.Describe(command.Id),-16} {command.Type,-10} {value}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// PELDELIX_UI_QUADS set: emit each quad's exact source rectangle, tint and resolved texture, in
    /// the order the tree walk lists them, with its path and whether it or an ancestor is hidden.
    /// </summary>
    private void DumpQuads(Engine_UiScreen screen)
    {
        if (Environment.GetEnvironmentVariable("PELDELIX_UI_QUADS") == null)
        {
            return;
        }

        GD.Print($"quads for {screen.Name}  (canvas {screen.CanvasWidth}x{screen.CanvasHeight})");
        GD.Print("  path                                              u0     u1     v0     v1    du     dv    tint            op   texture");

        foreach (var node in screen.Walk())
        {
            if (node.Quad is not { } q)
            {
                continue;
            }

            // The full path, because a nested element's own name says nothing about where it sits.
            var path = new List<string>();
            // The path is gathered from the node up to the root, then reversed so it reads root
            // first.
            for (UiNode? cursor = node; cursor != null; cursor = cursor.Parent)
            {
                path.Add(cursor.Name);
            }
            path.Reverse();

            string hidden = string.Empty;
            // The walk runs all the way to the root and later matches overwrite earlier ones, so
            // when the node and an ancestor are both hidden, the outermost hidden ancestor is the
            // one named.
            for (UiNode? cursor = node; cursor != null; cursor = cursor.Parent)
            {
                if (!cursor.Visible)
                {
                    hidden = cursor == node ? "  OFF" : "  OFF via " + cursor.Name;
                }
            }

            // An empty texture path means the hash did not resolve to a path; no load is
            // attempted, and the hash is printed instead.
            var texture = q.TexturePath.Length == 0 ? null : Textures?.Load(q.TexturePath);
            string resolved = q.TexturePath.Length == 0
                ? $"<unresolved hash {q.TextureHash:X8}>"
                : q.TexturePath + " " + (texture == null ? "(LOAD FAILED)" : $"{texture.GetWidth()}x{texture.GetHeight()}");

            GD.Print($"  {Truncate(string.Join('/', path), 48),-48} {q.UMin,6:F3} {q.UMax,6:F3} {q.VMin,6:F3} {q.VMax,6:F3} "
                + $"{q.UMax - q.UMin,6:F3} {q.VMax - q.VMin,6:F3} {q.R,4:F2},{q.G,4:F2},{q.B,4:F2} {node.Opacity,5:F0}  "
                // What the file wrote for the quad's detail map mode and secondary texture.
                + $"det{q.Source.DetailMapMode} sec{q.Source.SecondaryTexture}  "
                + resolved + (q.IsDegenerate ? "  STRETCH" : "") + hidden);
        }
    }

    /// <summary>
    /// Depth first, with a camera listed before the cameras beneath it; a null node yields nothing.
    /// </summary>
    private static IEnumerable<Camera3D> FindCameras(Node? node)
    {
        if (node == null)
        {
            yield break;
        }

        if (node is Camera3D camera)
        {
            yield return camera;
        }

        foreach (Node child in node.GetChildren())
        {
            foreach (Camera3D found in FindCameras(child))
            {
                yield return found;
            }
        }
    }

    /// <summary>
    /// PELDELIX_UI_DEBUG set: where everything actually is — the bounds of everything built, measured
    /// straight off the built meshes, the cameras under the built tree, and each mesh's world
    /// extent with the texture it shows.
    /// </summary>
    private void DumpSliceGeometry()
    {
        if (Environment.GetEnvironmentVariable("PELDELIX_UI_DEBUG") == null || Built == null)
        {
            return;
        }

        var rows = new List<(string Path, Aabb Measured, string TexturePath)>();
        void Walk(Node node, string prefix)
        {
            string path = prefix.Length == 0 ? node.Name.ToString() : prefix + "/" + node.Name;
            if (node is MeshInstance3D instance)
            {
                // Measured through the node's global transform, so every parent's placement counts.
                rows.Add((path, instance.GlobalTransform * instance.GetAabb(),
                    instance.HasMeta("texture_path") ? (string)instance.GetMeta("texture_path") : ""));
            }
            foreach (Node child in node.GetChildren())
            {
                Walk(child, path);
            }
        }
        Walk(Built, string.Empty);

        // The first box seeds the union instead of merging into the default, because a default
        // Aabb sits at the origin and merging it in would stretch the bounds to include the
        // origin.
        Aabb measured = default;
        bool any = false;
        foreach ((string path, Aabb b, string texture) in rows)
        {
            measured = any ? measured.Merge(b) : b;
            any = true;
        }
        if (any)
        {
            GD.Print($"content bounds: centre {measured.GetCenter()}  size {measured.Size}  "
                + $"x=[{measured.Position.X:F1}..{measured.End.X:F1}] "
                + $"y=[{measured.Position.Y:F1}..{measured.End.Y:F1}] "
                + $"z=[{measured.Position.Z:F1}..{measured.End.Z:F1}]");
        }

        // The cameras under the built tree, and which of them is current.
        foreach (Camera3D camera in FindCameras(Built))
        {
            GD.Print($"camera {camera.Name}: current={camera.Current} {camera.Projection} "
                + $"fov={camera.Fov:F2} size={camera.Size:F2} near={camera.Near:F3} far={camera.Far:F1} "
                + $"keep={camera.KeepAspect}");
            GD.Print(
                $"    at {camera.GlobalPosition}  forward {-camera.GlobalTransform.Basis.Z}  " +
                $"up {camera.GlobalTransform.Basis.Y}");
            if (camera.HasMeta("lookatpoint"))
            {
                GD.Print($"    authored lookatpoint (parent space) {(Vector3)camera.GetMeta("lookatpoint")}");
            }
        }

        GD.Print($"built quad world extents ({rows.Count} meshes):");
        foreach (var (path, measuredPath, texture) in rows)
        {
            var b = measuredPath;
            // Backslashes are turned into slashes first so the file name is split out the same way
            // whatever separator the stored path uses.
            string name = texture.Length == 0 ? "" : Path.GetFileName(texture.Replace('\\', '/'));
            GD.Print($"  {Truncate(path, 54),-54} x=[{b.Position.X,8:F2} ..{b.End.X,8:F2}] w={b.Size.X,8:F2}  "
                + $"y=[{b.Position.Y,8:F2} ..{b.End.Y,8:F2}] h={b.Size.Y,8:F2}  {name}");
        }
    }

    /// <summary>
    /// Keeps the tail, since the leaf end of a path is the informative part: width 48 gives "…"
    /// plus the last 47 characters.
    /// </summary>
    private static string Truncate(string value, int width)
        => value.Length <= width ? value : "…" + value[^(width - 1)..];

    /// <summary>
    /// Loads a texture through the texture cache and writes it out as a PNG.
    ///
    /// PELDELIX_TEX_DUMP names the texture; PELDELIX_TEX_OUT names the file.
    /// </summary>
    private void DumpTextureIfRequested()
    {
        string? path = Environment.GetEnvironmentVariable("PELDELIX_TEX_DUMP");
        string? output = Environment.GetEnvironmentVariable("PELDELIX_TEX_OUT");
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(output) || Textures == null)
        {
            return;
        }

        var texture = Textures.Load(path);
        if (texture == null)
        {
            GD.Print("texture dump failed: " + path + " -> "
                + (Textures.Failures.TryGetValue(path, out string? reason) ? reason : "not found"));
            return;
        }

        var image = texture.GetImage();
        if (image.IsCompressed())
        {
            image.Decompress();
        }

        Error error = image.SavePng(output);
        GD.Print(error == Error.Ok
            ? $"wrote {output} ({image.GetWidth()}x{image.GetHeight()}, {image.GetFormat()})"
            : "texture dump: SavePng failed");
    }

    protected override void Report(string message)
    {
        // The message is kept in _statusBase so _Process can put the book lines under it every
        // frame.
        _statusBase = message;
        if (_status != null)
        {
            _status.Text = message;
        }

        GD.Print(message);
    }
}
