using Godot;
using Peldelix.Game;

namespace Peldelix.Ui;

// The menu's pointer: the window position projected onto the layout plane once per frame, together with the
// frame's press edges and wheel ticks.
public static class Engine_UiPointer
{
    private static Vector2 _window;
    private static bool _motion;

    // The pointer's canvas position this frame, or null when the mouse is not free.
    public static Vector2? Canvas { get; private set; }

    // The cursor moved this frame while the mouse was free.
    public static bool Moved { get; private set; }

    // Press edges this frame.
    public static bool LeftPressed { get; private set; }
    public static bool RightPressed { get; private set; }

    // Wheel ticks this frame: positive down.
    public static int WheelSteps { get; private set; }

    // The visible canvas rect, through the camera's view of the whole viewport.
    public static Rect2? VisibleCanvas { get; private set; }

    // The mouse is free under mouse input when it is not captured and no gameplay round owns it (an overlay excepted).
    public static bool Free => GameInput.MouseInput && Godot.Input.MouseMode != Godot.Input.MouseModeEnum.Captured
        && (!GameInput.Playing || GameInput.InOverlay);

    public static void Feed(InputEvent @event)
    {
        if (!GameInput.MouseInput) return;
        if (@event is InputEventMouseMotion motion)
        {
            _window = motion.Position;
            // Only moves longer than 2 pixels (squared length above 4) count. The flag builds up
            // across events until Resolve reads it.
            _motion |= motion.Relative.LengthSquared() > 4f;
        }
        else if (@event is InputEventMouseButton button && button.Pressed)
        {
            // A press also sets the position, so a click without earlier motion lands where it was
            // made.
            _window = button.Position;
            switch (button.ButtonIndex)
            {
                case MouseButton.Left: LeftPressed = true; break;
                case MouseButton.Right: RightPressed = true; break;
                // WheelUp counts down and WheelDown counts up, which keeps positive meaning down.
                case MouseButton.WheelUp: WheelSteps--; break;
                case MouseButton.WheelDown: WheelSteps++; break;
            }
        }
    }

    public static void Resolve(Camera3D camera, Viewport viewport, Vector2 windowSize)
    {
        // The motion flag is read and cleared before any early return, so a move never carries
        // into the next frame.
        Moved = _motion && Free;
        _motion = false;
        // An early return here keeps the previous VisibleCanvas.
        if (camera is null || viewport is null || windowSize.X <= 0f || windowSize.Y <= 0f)
        {
            Canvas = null;
            return;
        }
        var size = viewport.GetVisibleRect().Size;
        var near = camera.ProjectRayOrigin(Vector2.Zero);
        var far = camera.ProjectRayOrigin(size);
        // Example: near at (0, 720) and far at (1280, 0) give the rect (0, 0, 1280, 720).
        VisibleCanvas = new Rect2(near.X, far.Y, far.X - near.X, near.Y - far.Y);
        // VisibleCanvas is set before this check, so it stays current while the pointer isn't.
        if (!Free || !Engine_UiInputMode.KeyboardMouse) { Canvas = null; Moved = false; return; }
        // Example: a 2560x1440 window, a 1280x720 viewport and a pointer at (1000, 500) give (500,
        // 250).
        var viewportSpace = _window * size / windowSize; // window pixels scaled to the viewport
        var canvasSpace = camera.ProjectRayOrigin(viewportSpace);
        Canvas = new Vector2(canvasSpace.X, canvasSpace.Y);
    }

    // Hands the frame's unused right press and wheel ticks to the game input queue, then ends the frame.
    public static void HandLeftoversToPad()
    {
        // While the mouse isn't free, neither the right press nor any wheel ticks are handed on.
        GameInput.QueuePointerButtons(Free && RightPressed, Free ? WheelSteps : 0);
        EndFrame();
    }

    public static void EndFrame()
    {
        LeftPressed = false;
        RightPressed = false;
        WheelSteps = 0;
    }

    // Consume this frame's left press or wheel ticks.
    public static bool TakeLeft() { var press = LeftPressed; LeftPressed = false; return press; }
    public static int TakeWheel() { var steps = WheelSteps; WheelSteps = 0; return steps; }

    // Every visible mesh under a dialog root, unioned in canvas space.
    public static Rect2? CanvasBounds(Godot.Node3D root)
    {
        Rect2? bounds = null;
        Accumulate(root, ref bounds);
        return bounds;
    }

    private static void Accumulate(Godot.Node node, ref Rect2? bounds)
    {
        // A hidden Node3D cuts off its whole subtree. A near-transparent mesh is skipped, but its
        // children are still visited.
        if (node is Godot.Node3D three && !three.Visible) return; // hidden subtrees are never targets
        if (node is MeshInstance3D { Mesh: not null } mesh && Engine_UiSceneBuilder.QuadOpacity(mesh) > 0.01f)
        {
            // The global box keeps only its X and Y.
            var box = mesh.GlobalTransform * mesh.GetAabb();
            var rect = new Rect2(box.Position.X, box.Position.Y, box.Size.X, box.Size.Y);
            bounds = bounds is { } accumulated ? accumulated.Merge(rect) : rect;
        }
        for (int i = 0, n = node.GetChildCount(); i < n; i++) Accumulate(node.GetChild(i), ref bounds);
    }
}
