/*
 * Static state shared with Engine_WeatherNode, which calls Tick once per frame. Every 0.1 s it
 * asks the active title game which building player one is in, and player two too in splitscreen.
 * It then tries to build a world-to-box transform from that building's meshes. Each time a box is
 * gained or dropped, Version is incremented so the node re-uploads the shader's shelter
 * parameters. While the player is inside a building whose box is not known yet, Exposure fades the
 * weather out over 0.75 s. Reset clears everything when the node leaves the tree.
 */
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;

namespace Peldelix.Level;

/// <summary>
/// Tracks the building each player is inside. <c>ToBox</c> holds the
/// world-to-local box transform of that building (AABB built from its
/// meshes) for the particle shader's dry volume; Falling fades the weather
/// out while inside a building whose box is not known yet.
/// </summary>
public static class Engine_WeatherShelter
{
    /// <summary>
    /// A value of 0 means no building. _boxOf and _boxOfTwo name the building that the current
    /// ToBox or ToBoxTwo was built for, and are 0 when there is none.
    /// </summary>
    private static uint _building, _boxOf, _buildingTwo, _boxOfTwo;
    /// <summary>
    /// This starts at 0, so the first Tick samples at once.
    /// </summary>
    private static float _untilSample;
    private const float FadeSeconds = 0.75f;
    private const float SampleSeconds = 0.1f;

    public static float Falling
    {
        get
        {
            // Once the box is known, the shader's dry volume hides the particles inside, so no
            // fade is applied.
            if (_building == 0 || _boxOf == _building) return 1f;   // outdoors or box known
            return Exposure;
        }
    }

    public static float Exposure { get; private set; } = 1f;
    public static Transform3D ToBox { get; private set; } = Transform3D.Identity;
    public static Transform3D ToBoxTwo { get; private set; } = Transform3D.Identity;
    /// <summary>
    /// Leaving a building does not clear _boxOf, so the last box stays active in the shader until
    /// Reset or the next building's box.
    /// </summary>
    public static bool HasBox => _boxOf != 0;
    public static bool HasBoxTwo => _boxOfTwo != 0;
    public static int Version { get; private set; }

    public static void Tick(float delta)
    {
        _untilSample -= delta;
        if (_untilSample <= 0f)
        {
            _untilSample = SampleSeconds;
            // A null result leaves the tracked building unchanged.
            if (Peldelix.Core.Engine_TitleGame.Active.PlayerBuilding(1) is { } building
                && building != _building)
            {
                _building = building;
                GD.Print(building != 0
                    ? $"[weather] hero entered building 0x{building:X8}"
                    : "[weather] hero left the building");
            }
            // The box is retried on every sample until TryBox succeeds, for example once the
            // building's node has entered the tree.
            if (_building != 0 && _boxOf != _building
                && TryBox(_building, out var toBox))
            {
                ToBox = toBox;
                _boxOf = _building;
                Version++;
            }
            SamplePlayerTwo();
        }
        // This runs every frame, not only on samples. At 60 fps the step is about 0.022, so going
        // from 1 to 0 takes 45 frames.
        Exposure = Mathf.MoveToward(Exposure, _building != 0 ? 0f : 1f, delta / FadeSeconds);
    }

    /// <summary>Splitscreen: player two shelters independently.</summary>
    private static void SamplePlayerTwo()
    {
        if (!Peldelix.Core.Engine_Views.Split)
        {
            // leaving splitscreen must not strand player two's dry volume.
            if (_boxOfTwo != 0) { _boxOfTwo = 0; Version++; }
            _buildingTwo = 0;
            return;
        }
        if (Peldelix.Core.Engine_TitleGame.Active.PlayerBuilding(2) is { } building
            && building != _buildingTwo)
        {
            _buildingTwo = building;
            GD.Print(building != 0
                ? $"[weather] player two entered building 0x{building:X8}"
                : "[weather] player two left the building");
        }
        if (_buildingTwo != 0 && _boxOfTwo != _buildingTwo
            && TryBox(_buildingTwo, out var toBox2))
        {
            ToBoxTwo = toBox2;
            _boxOfTwo = _buildingTwo;
            Version++;
        }
    }

    public static void Reset()
    {
        // Version is bumped only if a box existed, so the node re-uploads shelter_on as 0.
        if (_boxOf != 0 || _boxOfTwo != 0) { _boxOf = 0; _boxOfTwo = 0; Version++; }
        _building = 0;
        _buildingTwo = 0;
        Exposure = 1f;
    }

    private static bool TryBox(uint building, out Transform3D toBox)
    {
        toBox = Transform3D.Identity;
        // The transform maps the box onto the cube from -1 to 1, so a world point is dry when all
        // three of its box coordinates fall inside that range. For example, a box 10 m wide
        // centred at the origin sends world x = 5 to 1.
        if (GameEntities.Current?.NodeFor(building) is not MeshInstance3D node
            || !node.IsInsideTree())
            return false;
        var has = false;
        var local = new Aabb();
        if (node.Mesh is { } own) { local = own.GetAabb(); has = true; }
        // Only direct children count, each brought into the building's local space through its own
        // Transform.
        foreach (var child in node.GetChildren())
            if (child is MeshInstance3D mi && mi.Mesh is { } mesh)
            {
                var a = mi.Transform * mesh.GetAabb();
                local = has ? local.Merge(a) : a;
                has = true;
            }
        // An empty or flat box would give a scale basis that cannot be inverted.
        if (!has || local.Size.X <= 0 || local.Size.Y <= 0 || local.Size.Z <= 0)
            return false;
        var localToWorld = new Transform3D(
            Basis.FromScale(local.Size * 0.5f), local.GetCenter());
        toBox = (node.GlobalTransform * localToWorld).AffineInverse();
        GD.Print($"[weather] building 0x{building:X8} keeps {local.Size.X:0.0} x {local.Size.Y:0.0} x {local.Size.Z:0.0} m dry");
        return true;
    }
}
