/*
 * Projects world points to viewport pixels through a cached view matrix, projection and near
 * distance. Set installs fixed values, while Update reads them from a live Camera3D and re-reads
 * only when the frame number, camera or viewport size changes, or after the state was invalid.
 * TryProject needs Valid, set by either call, and rejects points short of the near plane or giving
 * non-finite clip values.
 */
using Godot;

namespace Peldelix.Core;

public sealed class Engine_CameraProjector
{
    private Camera3D _camera;
    private ulong _frame = ulong.MaxValue;
    private Transform3D _view;
    private Projection _projection;
    private Vector2 _viewportSize;
    private float _near;
    private bool _valid;

    public bool Valid => _valid;

    public Vector2 ViewportSize => _viewportSize;

    public void Set(Transform3D view, Projection projection, Vector2 viewportSize, float near)
    {
        // Clearing the camera and frame makes the next Update re-read a camera even on the same
        // frame.
        _camera = null;
        _frame = ulong.MaxValue;
        _view = view;
        _projection = projection;
        _viewportSize = viewportSize;
        _near = near;
        _valid = viewportSize.X > 0 && viewportSize.Y > 0;
    }

    public bool Update(Camera3D camera, Vector2 viewportSize, ulong frame)
    {
        if (camera == null || !GodotObject.IsInstanceValid(camera)
            || !camera.IsInsideTree() || viewportSize.X <= 0 || viewportSize.Y <= 0)
        {
            _valid = false;
            return false;
        }
        if (!_valid || frame != _frame || !ReferenceEquals(camera, _camera)
            || viewportSize != _viewportSize)
        {
            _camera = camera;
            _frame = frame;
            _viewportSize = viewportSize;
            // The inverse of the camera's global transform takes world points into camera space,
            // where the camera looks down -Z.
            _view = camera.GlobalTransform.AffineInverse();
            _projection = camera.GetCameraProjection();
            _near = camera.Near;
            _valid = true;
        }
        return true;
    }

    /// Returns true only for points beyond the near plane with a finite,
    /// positive clip w. `reversedDepth` is 0.5 - 0.5 * NDC z.
    public bool TryProject(Vector3 world, out Vector2 pixel, out float reversedDepth)
    {
        if (!_valid || !world.IsFinite())
        {
            pixel = Vector2.Zero;
            reversedDepth = 0.0f;
            return false;
        }

        Vector3 view = _view * world;
        // Since the camera looks down -Z, -view.Z is the distance in front of it; closer points
        // are rejected.
        if (-view.Z < _near)
        {
            pixel = Vector2.Zero;
            reversedDepth = 0.0f;
            return false;
        }

        Vector4 clip = _projection * new Vector4(view.X, view.Y, view.Z, 1.0f);
        if (!float.IsFinite(clip.W) || clip.W <= 0.0001f)
        {
            pixel = Vector2.Zero;
            reversedDepth = 0.0f;
            return false;
        }

        float inv = 1.0f / clip.W;
        float ndcX = clip.X * inv;
        float ndcY = clip.Y * inv;
        float ndcZ = clip.Z * inv;
        if (!float.IsFinite(ndcX) || !float.IsFinite(ndcY) || !float.IsFinite(ndcZ))
        {
            pixel = Vector2.Zero;
            reversedDepth = 0.0f;
            return false;
        }
        // NDC Y points up but pixel Y points down, so Y is negated; NDC (0, 0) in a 1920x1080
        // viewport gives (960, 540).
        pixel = new Vector2(
            (ndcX * 0.5f + 0.5f) * _viewportSize.X,
            (-ndcY * 0.5f + 0.5f) * _viewportSize.Y);
        // NDC z of -1 gives 1 and NDC z of 1 gives 0.
        reversedDepth = 0.5f - 0.5f * ndcZ;
        return true;
    }
}
