using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;

namespace Peldelix.Lighting;

/// <summary>
/// Light-count stabilizer for the mobile renderer.
///
/// One type, two switches:
/// <list type="bullet">
///   <item><description><b>Stable</b> keeps pairs of zero-energy omni
///   lights and spot lights standing in the scenario at all times, so the
///   renderer's light count does not swing or fall to zero. The spot lights
///   are left out when the Android runtime disables them.</description></item>
///   <item><description><b>Sentinel</b> turns off distance fade on the first
///   omni/spot pair.</description></item>
/// </list>
/// Nothing is created unless the current rendering method is "mobile". The
/// lights live at <see cref="Origin"/> (y = -10000), far below any normal
/// scene, rather than at the live camera.
/// </summary>
public partial class Engine_StableLightCounts : Node
{
    public const string Key = "stable_light_counts";
    public const string SentinelKey = "stable_light_counts_sentinel";
    public const string NodeName = "StableLightCounts";
    public const float Reach = 100000f;
    public const int PerType = 2;

    /// <summary>Scene-space parking spot, clear of playable space.</summary>
    public static readonly Vector3 Origin = new(0f, -10000f, 0f);

    private static readonly List<Engine_StableLightCounts> Mounted = new();
    private static bool _enabled;
    private static bool _sentinel;
    private readonly List<Rid> _lights = new();
    private readonly List<Rid> _instances = new();

    private Rid _scenario;

    /// <summary>Changing it rebuilds the lights of every mounted node.</summary>
    public static bool Enabled
    {
        get => _enabled;
        set
        {
            // An unchanged value returns early, so the lights of every mounted node are not torn
            // down and rebuilt for nothing.
            if (_enabled == value)
            {
                return;
            }

            _enabled = value;
            RefreshAll();
        }
    }

    public static bool Sentinel
    {
        get => _sentinel;
        set
        {
            if (_sentinel == value)
            {
                return;
            }

            _sentinel = value;
            RefreshAll();
        }
    }

    /// <summary>Only the mobile rendering method gets the lights.</summary>
    public static bool Applies => RenderingServer.GetCurrentRenderingMethod() == "mobile";

    /// <summary>Reads both switches from the config and rebuilds every mounted node.</summary>
    public static void Configure(IReadOnlyDictionary<string, string> config)
    {
        // The fields are set directly rather than through the setters, so every node is rebuilt
        // once instead of up to twice.
        _enabled = Engine_PeldelixConfig.Bool(config, Key, false);
        _sentinel = Engine_PeldelixConfig.Bool(config, SentinelKey, false);
        RefreshAll();
    }

    /// <summary>Adds a stabilizer node under <paramref name="parent"/>.</summary>
    public static void Mount(Node parent)
        => parent.AddChild(new Engine_StableLightCounts { Name = NodeName });

    /// <summary>
    /// Developer-request view of <see cref="Configure"/>. Both keys are
    /// independently optional - an omitted key comes back as null.
    /// Throws <see cref="ArgumentException"/> for a non-boolean value.
    /// </summary>
    internal static (bool? Enabled, bool? Sentinel) ReadRequest(JsonElement request)
        => (ReadBool(request, "stableLightCounts"), ReadBool(request, "stableLightSentinel"));

    private static bool? ReadBool(JsonElement request, string name)
    {
        // A missing key comes back as null, which is not the same as false.
        if (!request.TryGetProperty(name, out var value))
        {
            return null;
        }

        // Numbers, strings such as "true" and null are all rejected; only JSON true or false is
        // accepted.
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new ArgumentException(name + " must be a boolean.");
        }

        return value.GetBoolean();
    }

    /// <summary>
    /// True when one of our mounted nodes has lights standing in
    /// <paramref name="scenario"/>.
    /// </summary>
    public static bool StandsIn(Rid scenario)
    {
        foreach (var node in Mounted)
        {
            if (node._scenario == scenario && node._instances.Count != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Instances we are standing in, across all mounted nodes.</summary>
    public static int Standing
    {
        get
        {
            var count = 0;
            foreach (var node in Mounted)
            {
                // This counts instances, so a node with spot lights disabled adds 2 rather than 4.
                count += node._instances.Count;
            }

            return count;
        }
    }

    private static void RefreshAll()
    {
        foreach (var node in Mounted)
        {
            node.Refresh();
        }
    }

    public override void _EnterTree()
    {
        Mounted.Add(this);
        Refresh();
    }

    public override void _ExitTree()
    {
        // Removing the node from Mounted means later refreshes skip it while it is out of the
        // tree.
        Mounted.Remove(this);
        Clear();
    }

    private void Refresh()
    {
        // Clearing first means repeated refreshes never stack lights: a node holds at most PerType
        // of each type.
        Clear();
        if (!_enabled || !Applies)
        {
            return;
        }

        // Without a viewport or a 3D world, the node stays empty until the next refresh.
        var world = GetViewport()?.FindWorld3D();
        if (world == null)
        {
            return;
        }

        var scenario = world.Scenario;
        // This is kept after Clear, but StandsIn also requires instances, so a cleared node never
        // matches.
        _scenario = scenario;

        // Parked at the fixed Origin, not at the live camera.
        var at = new Transform3D(Basis.Identity, Origin);
        // With PerType = 2 this gives 4 lights per node, or 2 when spot lights are disabled.
        for (var i = 0; i < Engine_StableLightCounts.PerType; i++)
        {
            // Only the first omni/spot pair (i == 0) is the sentinel, and only while Sentinel is
            // on.
            var lit = _sentinel && i == 0;
            Add(RenderingServer.OmniLightCreate(), scenario, at, lit);
            if (!AndroidNoSpotLights.Active)
            {
                Add(RenderingServer.SpotLightCreate(), scenario, at, lit);
            }
        }
    }

    /// <summary>One parked light: no contribution, no shadow, no bake.</summary>
    private void Add(Rid light, Rid scenario, Transform3D at, bool lit)
    {
        RenderingServer.LightSetColor(light, Colors.Black);
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.Energy, 0f);
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.IndirectEnergy, 0f);
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.VolumetricFogEnergy, 0f);
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.Specular, 0f);
        // The range is measured from Origin, so with y = -10000 a range of 100000 reaches up to y
        // = 90000.
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.Range, Reach);
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.Attenuation, 0f);
        RenderingServer.LightSetParam(light, RenderingServer.LightParam.SpotAngle, 179f);
        RenderingServer.LightSetShadow(light, false);
        RenderingServer.LightSetBakeMode(light, RenderingServer.LightBakeMode.Disabled);
        // Distance fade stays off for the sentinel's lights only.
        RenderingServer.LightSetDistanceFade(light, !lit, 0f, 0f, 0.01f);

        var instance = RenderingServer.InstanceCreate2(light, scenario);
        RenderingServer.InstanceSetTransform(instance, at);
        _lights.Add(light);
        _instances.Add(instance);
    }

    private void Clear()
    {
        // Instances are freed before their lights, because each instance was created from one of
        // those lights.
        foreach (var instance in _instances)
        {
            RenderingServer.FreeRid(instance);
        }

        foreach (var light in _lights)
        {
            RenderingServer.FreeRid(light);
        }

        _instances.Clear();
        _lights.Clear();
    }
}
