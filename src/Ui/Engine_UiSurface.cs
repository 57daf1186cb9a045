using System;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Ui;

/// <summary>
/// The lifecycle every surface shares.
///
/// A surface presents ONE authored panel, named by its presentation. Its pattern book and its
/// document are looked up from the host; the surface builds its view from the book and joins
/// it to the document.
/// </summary>
public abstract class Engine_UiSurface<TView> where TView : Node3D, IUiSurfaceView
{
    /// <summary>
    /// The depth every modal surface floats at, clear of the panels below it.
    /// </summary>
    public const float ModalDepth = 9000;

    /// <summary>The depth of an ordinary authored panel.</summary>
    public const float PanelDepth = 8000;

    public TView View { get; private set; }

    /// <summary>
    /// Owning requires the surface to be open, to have shipped art and a resolved join. It must
    /// also be standing or within the grace frames: a surface opened at frame 100 owns through
    /// frame 130 even while hidden.
    /// </summary>
    public bool Owned
        => _open
           && View is { HasShippedArt: true } && Joined
               // A surface that is standing owns at once; otherwise it owns only within
               // its grace frames after opening.
           && (Standing || Godot.Engine.GetProcessFrames() - OpenedFrame <= OwnerGraceFrames);

    public const ulong OwnerGraceFrames = 30;

    /// <summary>The frame this surface last opened — its grace clock (Owned).</summary>
    protected ulong OpenedFrame { get; private set; }

    /// <summary>This surface's own starvation is already in the log.</summary>
    protected bool Starved { get; set; }

    /// <summary>The panel is currently on screen: the view's Visible.</summary>
    public bool Standing => View is { } b && b.Visible;

    /// <summary>
    /// True when a loaded presentation's .bgf name is this surface's panel.
    /// </summary>
    public bool Matches(Engine_UiModel.Presentation presentation) => presentation.Is(Presentation + "." + ("bgf"));

    /// <summary>The one broad predicate: this instance owns and draws a loaded presentation.</summary>
    public bool Draws(Engine_UiModel.Presentation presentation) => Owned && Matches(presentation);

    /// <summary>The authored plane's own depth.</summary>
    protected abstract float Depth { get; }

    /// <summary>
    /// Creates, binds and joins the panel — once per book generation of its presentation, so a
    /// book the host discovers late rebuilds the whole surface.
    /// </summary>
    protected void Ensure(Engine_UiPresentationHost host)
    {
        // Only a change from closed to open restarts the grace clock and the starvation log.
        // Calling this every frame while open keeps both.
        if (!_open)
        {
            OpenedFrame = Godot.Engine.GetProcessFrames();
            Starved = false;
        }
        _open = true;
        int generation = host.BookGeneration(Presentation);
        // A live view built from the current book generation is reused as it is.
        if (View is not null && GodotObject.IsInstanceValid(View) && generation == _generation)
        {
            return;
        }

        if (View is not null && GodotObject.IsInstanceValid(View))
        {
            // The old view is freed at the end of the frame, but this surface drops its reference
            // now.
            View.QueueFree();
        }

        View = null;
        // Clearing the last signature makes the next Changed call report true, so the new view is
        // filled.
        _shown = null;
        _generation = generation;
        Engine_UiTheme book = host.PatternBookFor(Presentation);
        View = Build(book);
        // The depth is set before the view enters the tree.
        View.Position = new Vector3(0, 0, Depth);
        host.AddChild(View);
        int borders = 0;
        Engine_UiScreen document = host.DocumentFor(Presentation);
        if (document is not null)
        {
            // The join happens whether or not a book exists. The clone binding and border framing
            // need both the document and the book.
            Join(document);
            if (book is not null)
            {
                // After the tree is ready: the binding locates the view's clip instances.
                Engine_UiCloneBinding discovery = new();
                discovery.Bind(View, document, null);

                borders = new Engine_UiFrameCloning(book).Dress(document, discovery);
            }
        }

        // Dress runs even when no document was found.
        Dress(host);
        GD.Print($"[ui-surface] Godot owns the {Label} — art {View.LastReport}, join {(Joined ? "resolved" : "NOT resolved — the authored structure is not what this surface expects")}{(borders == 0 ? string.Empty : $", {borders} border piece(s) framed")}");
    }

    /// <summary>Resolves any state other than the joined document the shared lifecycle owns.
    /// Runs after the join.</summary>
    protected virtual void Dress(Engine_UiPresentationHost host)
    {
    }

    /// <summary>
    /// Builds the view from the panel's pattern book.
    /// </summary>
    protected abstract TView Build(Engine_UiTheme art);

    /// <summary>
    /// Joins the view to the authored document.
    /// </summary>
    protected abstract void Join(Engine_UiScreen document);

    /// <summary>The join's verdict, which the view owes in its own report.</summary>
    protected abstract bool Joined { get; }

    /// <summary>The presentation's name, without its .bgf extension.</summary>
    public abstract string Presentation { get; }

    /// <summary>The surface's own name in the log.</summary>
    public abstract string Label { get; }

    /// <summary>True when the signature differs from the one last shown, which it then records.</summary>
    protected bool Changed(string signature)
    {
        // After Close the stored signature is null, so a null signature then reads as unchanged.
        if (signature == _shown)
        {
            return false;
        }

        _shown = signature;
        return true;
    }

    /// <summary>
    /// Hides the view and marks the surface closed.
    /// </summary>
    protected void Close()
    {
        // The view is hidden, not freed, so reopening within the same book generation reuses it.
        if (View is not null)
        {
            View.Visible = false;
        }

        _open = false;
        _shown = null;
    }

    /// <summary>The guest's address of the presentation named fileName — 0 when unstated.</summary>
    public static uint AddressOf(string fileName)
    {
        // The first matching presentation wins. If none matches, the result is 0.
        foreach (Engine_UiModel.Presentation presentation in Engine_UiSource.Current.GetPresentations())
        {
            if (presentation.Is(fileName))
            {
                return presentation.Address;
            }
        }

        return 0;
    }

    private bool _open;
    private string _shown;
    private int _generation;
}

/// <summary>
/// A surface that captures input: a modal owns what it draws over.
/// </summary>
public abstract class Engine_UiModalSurface<TView> : Engine_UiSurface<TView> where TView : Node3D, IUiSurfaceView
{
    /// <summary>The shape's depth: every modal floats clear of the menu stack (ModalDepth).</summary>
    protected override float Depth => ModalDepth;

    /// <summary>
    /// Told each frame whether the surface is capturing input.
    /// </summary>
    public Action<bool> Mask { get; set; }

    /// <summary>
    /// True while the surface still belongs on screen.
    /// </summary>
    protected abstract bool IsOpen(Engine_UiModel.PauseState? pause);

    /// <summary>
    /// Puts the guest's own statements on the panel. False while nothing is there to read.
    /// </summary>
    protected abstract bool ApplyHost(Engine_UiPresentationHost host);

    /// <summary>Ticks the surface's own state machine off this frame's input.</summary>
    protected abstract void Route(Engine_UiSurfaceInput input);

    /// <summary>Closes the surface, clears its address and releases it.</summary>
    public void StandDown()
    {
        // Unlike the closing path in Drive, this does not tell Mask that input is released.
        Close();
        Address = 0;
        Released();
    }

    /// <summary>Called whenever the surface closes and clears its address.</summary>
    protected virtual void Released()
    {
    }

    /// <summary>
    /// Draws and routes this frame's input. False when there is no host or the surface is
    /// not open — it then stands down; true otherwise.
    /// </summary>
    public bool Drive(Engine_UiPresentationHost host, Engine_UiModel.PauseState? pause, Engine_UiSurfaceInput input)
    {
        // While the surface stays closed, every call to Drive repeats this path, so Released and
        // Mask(false) run on each such frame, not just once.
        if (host is null || !IsOpen(pause))
        {
            Close();
            Mask?.Invoke(false);
            Address = 0;
            Released();
            return false;
        }

        // Ensure runs first so that View exists before the address lookup and ApplyHost use it.
        Ensure(host);
        // The address is looked up again every frame. It reads as 0 while the presentation is not
        // listed.
        Address = AddressOf(Presentation + "." + ("bgf"));

        _stated = ApplyHost(host);
        ReportStarvation();
        // An open surface that is not standing reports no capture.
        Mask?.Invoke(Standing && TakesInput);

        if (Standing && TakesInput)
        {
            // The left click is consumed here even when the pointer has no canvas position.
            if (Engine_UiPointer.TakeLeft() && Engine_UiPointer.Canvas is Godot.Vector2 at)
            {
                input = Point(input, at);
            }

            Route(input);
        }

        return true;
    }

    /// <summary>
    /// Logs, once per open state, why a surface that is up past its grace frames is not drawn.
    /// </summary>
    private void ReportStarvation()
    {
        // The starvation log is written at most once per opening, because Ensure resets Starved
        // only when the surface opens.
        if (Starved || Standing || Godot.Engine.GetProcessFrames() - OpenedFrame <= OwnerGraceFrames)
        {
            return;
        }

        Starved = true;
        // The first failing condition gives the reason, checked in this order: art, join, then the
        // statement.
        string reason = View is not { HasShippedArt: true }
            ? "no shipped art for it"
            : !Joined
                ? "its join did not resolve against the document"
                : _stated
                    ? "the statement left the view hidden"
                    : Unstated;
        GD.Print($"[ui-surface] {Label} is up but NOT DRAWN after {OwnerGraceFrames} frames — {reason}; the guest's presentation is headless, so nothing is on screen — it is not masked, and the guest's own input still reaches it");
    }

    /// <summary>The starvation reason when the surface's statement reported nothing.</summary>
    protected virtual string Unstated => "its opener stated nothing for it to show";

    /// <summary>
    /// Marks the input accepted when the pointer falls within the view's canvas bounds.
    /// </summary>
    protected virtual Engine_UiSurfaceInput Point(Engine_UiSurfaceInput input, Godot.Vector2 at)
        => View is { } view && Engine_UiPointer.CanvasBounds(view) is { } b && b.HasPoint(at) ? input with { Accept = true } : input;

    /// <summary>False for a surface that must not capture mouse: it only draws.</summary>
    protected virtual bool TakesInput => true;

    /// <summary>The guest address of this surface's presentation.</summary>
    protected uint Address { get; private set; }

    private bool _stated;
}
