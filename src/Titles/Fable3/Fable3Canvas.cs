using Godot;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// A full-window canvas: a sub-viewport with its own root node and camera, shown through a container that covers the window.
///
/// <para>
/// The viewport is redrawn every frame, and the container is kept at the window's size. The camera is refitted whenever
/// the viewport's render size changes. The theme is rebuilt whenever the culture or the string table changes, so such
/// changes apply without a reload.
/// </para>
/// </summary>
public abstract partial class Fable3Canvas : SubViewportContainer
{
    /// <summary>
    /// The design height of the canvas.
    /// </summary>
    public const float CanvasHeight = 720f;

    /// <summary>
    /// Canvas pixels per source unit at <see cref="CanvasHeight"/>.
    /// </summary>
    public const float PixelsPerUnit = CanvasHeight / 712.125f;

    /// <summary>
    /// The render size the camera was last fitted to. It starts at zero, so the first non-zero
    /// viewport size always triggers a fit.
    /// </summary>
    private Vector2 _fittedTo;
    /// <summary>
    /// Counts how often another camera was found current. Only the first three are logged; the
    /// camera is reclaimed every time.
    /// </summary>
    private int _cameraReports;

    /// <summary>
    /// The viewport the canvas draws into, updated every frame.
    /// </summary>
    protected SubViewport CanvasViewport { get; private set; } = null!;

    /// <summary>
    /// The node under which a canvas builds its content.
    /// </summary>
    protected Node3D Root { get; private set; } = null!;

    /// <summary>
    /// The camera that draws the sub-viewport's world into its texture, fitted to the viewport's render size by
    /// <c>Engine_UiSceneBuilder.FitCanvasCamera</c>.
    /// </summary>
    protected Camera3D CanvasCamera { get; private set; } = null!;

    public override void _Ready()
    {
        // Stretch makes the sub-viewport follow the container's size, so the container's size
        // decides the render size that the camera is fitted to.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Stretch = true;

        // With UpdateMode.Always the viewport redraws every frame, even when nothing has changed.
        CanvasViewport = Engine_UiSceneBuilder.CreateCanvasViewport("Canvas", SubViewport.UpdateMode.Always);
        AddChild(CanvasViewport);

        Root = new Node3D { Name = "Root" };
        CanvasViewport.AddChild(Root);

        CanvasCamera = Engine_UiSceneBuilder.CreateCanvasCamera("CanvasCamera", 0.1f, 500f, 100f);
        Root.AddChild(CanvasCamera);

        // Build runs last, so Root and CanvasCamera already exist. Theme is still null here; it is
        // first built on the first _Process.
        Build();
    }

    /// <summary>
    /// The fonts, strings and textures the canvas draws with, for the current culture. Rebuilt in <see cref="_Process"/>
    /// when the culture or the string table changes, after which <see cref="ThemeChanged"/> is called.
    /// </summary>
    public Engine_UiTheme Theme { get; private set; } = null!;

    protected virtual void ThemeChanged() { }

    /// <summary>
    /// Source units per pixel of the canvas viewport's height; 1 while the viewport has no height.
    /// </summary>
    protected float UnitsPerPixel
    {
        get
        {
            Vector2 size = GetViewportRect().Size;
            // At a 720-pixel height this is 712.125 / 720 ≈ 0.989 units per pixel. A zero height
            // returns 1 instead of dividing by zero.
            return size.Y > 0f ? 712.125f / size.Y : 1f;
        }
    }

    public override void _Process(double delta)
    {
        // Another camera can become current in this viewport, so the canvas camera is reclaimed
        // every frame.
        if (CanvasViewport.GetCamera3D() != CanvasCamera)
        {
            // The post-increment logs the reports for counts 0, 1 and 2 only.
            if (_cameraReports++ < 3)
                GD.Print($"[fable3-canvas] {Name}: the canvas camera was '{CanvasViewport.GetCamera3D()?.Name ?? "none"}' — made current");
            CanvasCamera.MakeCurrent();
        }

        Vector2 shown = GetViewportRect().Size;
        // A zero-sized window rect is skipped, so the container is never collapsed to nothing.
        if (Size != shown && shown.X > 0 && shown.Y > 0)
        {
            Position = Vector2.Zero;
            Size = shown;
        }

        Vector2 render = CanvasViewport.Size;
        // The camera is refitted only when the size changes to a non-zero value. Zero sizes leave
        // the last fit in place.
        if (render != _fittedTo && render.X > 0 && render.Y > 0)
        {
            _fittedTo = render;
            Engine_UiSceneBuilder.FitCanvasCamera(CanvasCamera, render);
        }

        // The string table is compared by reference, so a replaced table triggers a rebuild even
        // when its contents are equal.
        if (Theme is null || _culture != Engine_GameCulture.Current || !ReferenceEquals(Theme.Strings, Fable3Strings.Current))
        {
            _culture              = Engine_GameCulture.Current;
            Theme                 = new Engine_UiTheme { Fonts = Fable3Fonts.For(_culture), Strings = Fable3Strings.Current, Textures = Fable3Art.Load };
            ThemeChanged();
        }

        // Frame always runs after the theme is built, so it never sees a null Theme.
        Frame(delta);
    }

    /// <summary>The culture the current theme was built for.</summary>
    private string _culture = string.Empty;

    /// <summary>Build the canvas: parent new controls under <see cref="Root"/>.</summary>
    protected abstract void Build();

    /// <summary>Per-frame update.</summary>
    protected abstract void Frame(double delta);
}
