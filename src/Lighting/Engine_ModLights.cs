using System;
using System.Collections.Generic;

using Godot;

using Peldelix.Fx;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Mods;

namespace Peldelix.Lighting;

/// <summary>
/// The host's side of the mods light protocol: lights a mod places in the running scene.
/// </summary>
public static class Engine_ModLights
{
    public readonly record struct Request(
        string Op,
        uint Id,
        uint Entity,
        float X,
        float Y,
        float Z,
        float R,
        float G,
        float B,
        float Energy,
        float Range,
        float OffsetX,
        float OffsetY,
        float OffsetZ,
        string At,
        float Flicker,
        float DirX = 0f,
        float DirY = 0f,
        float DirZ = 0f,
        float Cone = 0f,
        float Attenuation = 0f)
    {
        /// <summary>
        /// Only "light" places a light; ParseRequest admits just one other op, "light_off", which
        /// removes one.
        /// </summary>
        public bool IsPlace => Op == "light";

        /// A request is a spot light when it carries a cone AND a direction.
        public bool IsSpot => float.IsFinite(Cone) && Cone > 0f && new Vector3(DirX, DirY, DirZ).LengthSquared() > 1e-8f;

        /// The spot light's guest direction, unit-length.
        public Vector3 Direction => IsSpot ? new Vector3(DirX, DirY, DirZ).Normalized() : Vector3.Zero;
    }

    public const uint FirstHostId = 0x0080_0000;
    private const uint LastHostId = 0x00FF_FFFF;
    /// How long an attached light waits for its mesh's node.
    private const double PendingSeconds = 2.0;

    private static readonly Dictionary<uint, Placed> _lights = new();
    private static readonly List<uint> _done = new();
    private static uint _nextHostId = FirstHostId;

    /// The slot the first mod-owned classic light takes - after every game light.
    public const int FirstClassicIndex = 128;
    /// The most mod-owned lights one classic mesh folds onto.
    public const int MaxClassicLights = 32;
    /// A request without its own range carries this one.
    public const float DefaultRange = 6f;
    /// The most range a mod light may carry - past it a stray value paints the world.
    public const float MaxRange = 100f;
    /// The widest cone a spot light may carry, in degrees.
    public const float MaxCone = 89f;

    /// Whether a line of fields is a light request.
    public static bool IsLightRequest(string fields) => fields.Contains("op='light'", StringComparison.Ordinal)
                                                     || fields.Contains("op='light_off'", StringComparison.Ordinal);

    /// Reads one request's fields, or [null] for a malformed one.
    public static Request? ParseRequest(string fields)
    {
        Dictionary<string, object> values = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, object> field in PeldelixHost.ParseFieldsPlain(fields))
        {
            // A repeated key keeps the last value.
            values[field.Key] = field.Value;
        }
        // A missing or non-string field reads as empty.
        string Text(string key) => values.TryGetValue(key, out object? value) && value is string text ? text : string.Empty;
        // Integers and doubles are taken as numbers and a bool as 1 or 0; any other type or a
        // missing key gives the fallback.
        float Number(string key, float fallback) => values.TryGetValue(key, out object? value)
            ? value switch { long number => number, double number => (float)number, bool flag => flag ? 1f : 0f, _ => fallback }
            : fallback;

        string op = Text("op");
        double idValue = Number("id", 0f);
        // Zero, a negative value or anything past uint range gives id 0, which rejects the
        // request.
        uint id = idValue is > 0d and <= uint.MaxValue ? (uint)idValue : 0u;
        if (id == 0u || (op != "light" && op != "light_off"))
        {
            return null;
        }
        float entityValue = Number("entity", 0f);
        // Entity 0 means the light stands at a fixed spot rather than attached to a model.
        uint entity = entityValue is > 0f and <= 4_294_967_295f ? (uint)entityValue : 0u;
        return new Request(
            Op: op,
            Id: id,
            Entity: entity,
            X: Number("x", 0f),
            Y: Number("y", 0f),
            Z: Number("z", 0f),
            R: Number("r", 1f),
            G: Number("g", 1f),
            B: Number("b", 1f),
            Energy: Number("energy", 1f),
            Range: Number("range", DefaultRange),
            OffsetX: Number("ox", 0f),
            OffsetY: Number("oy", 0f),
            OffsetZ: Number("oz", 0f),
            At: Text("at").Trim(),
            Flicker: Number("flicker", 0f),
            // Older launchers knew neither key, so their requests read as point lights.
            DirX: Number("dx", 0f),
            DirY: Number("dy", 0f),
            DirZ: Number("dz", 0f),
            Cone: Number("cone", 0f),
            Attenuation: Number("atten", 0f));
    }

    /// How many lights are set, for the logger's summary line.
    public static int Count => _lights.Count;

    /// Applies one parsed request.
    public static void Handle(string fields)
    {
        if (ParseRequest(fields) is not Request request)
        {
            GD.PushWarning("[mods] light: a request the host does not read: " + fields);
            return;
        }
        if (request.IsPlace)
        {
            Start(request);
        }
        else
        {
            Remove(request.Id);
        }
    }

    /// For a mod placing through the host: mints a host id, sets the light up as a request would, and hands the id back.
    public static uint Place(uint entity, Vector3 guestPosition, Color colour, float energy, float range, Vector3 offset, string at, float flicker, Vector3 direction = default, float cone = 0f, float attenuation = 0f)
    {
        uint hostId = _nextHostId;
        // Host ids run from FirstHostId to LastHostId and then wrap; a wrapped id replaces any
        // light still held under it, because Start frees the previous one.
        _nextHostId = _nextHostId >= LastHostId ? FirstHostId : _nextHostId + 1;
        Start(new Request(
            Op: "light",
            Id: hostId,
            Entity: entity,
            X: guestPosition.X,
            Y: guestPosition.Y,
            Z: guestPosition.Z,
            R: colour.R,
            G: colour.G,
            B: colour.B,
            Energy: energy,
            Range: range,
            OffsetX: offset.X,
            OffsetY: offset.Y,
            OffsetZ: offset.Z,
            At: (at ?? string.Empty).Trim(),
            Flicker: flicker,
            DirX: direction.X,
            DirY: direction.Y,
            DirZ: direction.Z,
            Cone: cone,
            Attenuation: attenuation));
        return hostId;
    }

    /// Drops one light by its id.
    public static bool Remove(uint id)
    {
        // An unknown id is not an error; it just returns false.
        if (!_lights.Remove(id, out Placed? placed))
        {
            return false;
        }
        Free(placed);
        return true;
    }

    /// Frees every mod-owned light - a fresh world begins without the last one's lights.
    public static void Clear()
    {
        // Every node is freed before the table is emptied, so no light outlives a cleared world.
        foreach (Placed placed in _lights.Values)
        {
            Free(placed);
        }
        _lights.Clear();
    }

    /// Every mod light, in id order.
    public static List<(uint Id, uint Entity, Color Colour, float Energy, float Range, Vector3 Position, float Cone, Vector3 Forward)> All()
    {
        List<(uint, uint, Color, float, float, Vector3, float, Vector3)> lights = new(_lights.Count);
        foreach (KeyValuePair<uint, Placed> item in _lights)
        {
            uint id = item.Key;
            Placed placed = item.Value;
            Request request = placed.Request;
            // A node follows while it stands; a request that has not attached yet answers
            // through its own fields.
            bool linked = placed.Node is { } linkedLight && GodotObject.IsInstanceValid(linkedLight) && linkedLight.IsInsideTree();
            // An attached node reports its live world position; until then the request's own
            // coordinates stand in.
            Vector3 position = linked
                ? GodotToGuest(placed.Node!.GlobalPosition)
                : new Vector3(request.X, request.Y, request.Z);
            // A point light has no direction, so it rides as zero and its cone as none.
            Vector3 direction = !request.IsSpot
                ? Vector3.Zero
                : linked ? ShineDirection(placed.Node!) : request.Direction;
            lights.Add((id, request.Entity, new Color(request.R, request.G, request.B, 1f),
                request.Energy, request.Range, position,
                request.IsSpot ? request.Cone : 0f,
                direction));
        }
        // Dictionary order is not guaranteed, so the list is sorted to keep the id order.
        lights.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return lights;
    }

    /// The light a fresh request becomes: any light under the same id goes first, and a request
    /// whose entity handle is unknown is logged and dropped rather than left as a ghost of the last one.
    private static void Start(Request request)
    {
        // A request under an id already in use replaces that light, so re-sending an id moves or
        // restyles it rather than adding a second one.
        if (_lights.Remove(request.Id, out Placed? previous))
        {
            Free(previous);
        }
        Placed placed = new()
        {
            Request = request,
            Address = request.Entity != 0u ? HostBridge.ModHandleAddress(request.Entity) : 0u,
        };
        // An entity handle that resolves to no address drops the request here, so it never enters
        // the pending list.
        if (request.Entity != 0u && placed.Address == 0u)
        {
            GD.PushWarning($"[mods] light: id {request.Id} dropped: entity handle {request.Entity} is unknown");
            return;
        }
        // The light is stored before TryPlace, so a failed placement leaves it pending for Pump to
        // retry instead of losing it.
        _lights[request.Id] = placed;
        TryPlace(placed);
    }

    /// Per frame: places pending lights, re-attaches followers, and drops the lapsed.
    public static void Pump(double delta)
    {
        // Ids to drop are collected here and removed only after the loop, because removing from
        // the dictionary while enumerating it would throw.
        _done.Clear();
        foreach (KeyValuePair<uint, Placed> item in _lights)
        {
            uint id = item.Key;
            Placed placed = item.Value;
            if (placed.Node == null)
            {
                placed.Waited += delta;
                // A pending light keeps retrying each frame and is dropped once PendingSeconds of
                // waiting add up without an Ok placement; at 60 frames a second that is about 120
                // tries.
                if (TryPlace(placed) != Engine_FxPlayer.Placing.Placed && placed.Waited >= PendingSeconds)
                {
                    GD.PushWarning(placed.Request.Entity != 0u
                        ? $"[mods] light: id {id} dropped: entity handle {placed.Request.Entity} has no drawn node"
                        : $"[mods] light: id {id} dropped: no effect feed in the tree");
                    _done.Add(id);
                }
                continue;
            }
            // A node freed or taken out of the tree from outside ends the light rather than
            // leaving it pending.
            if (!GodotObject.IsInstanceValid(placed.Node) || !placed.Node.IsInsideTree())
            {
                _done.Add(id);
                continue;
            }
            if (placed.Follows)
            {
                // A model can be swapped while the light stands, so the light is re-attached
                // whenever the entity has a drawn node in the tree.
                MeshInstance3D? next = GameEntities.Current?.NodeFor(placed.Address);
                if (next != null && GodotObject.IsInstanceValid(next) && next.IsInsideTree())
                {
                    // Free resets Node and Follows, so if this TryPlace fails the light falls back
                    // to the pending path next frame and starts counting Waited again.
                    Free(placed);
                    TryPlace(placed);
                    continue;
                }
                Request request = placed.Request;
                if (Engine_FxPlayer.FollowedPoint(placed.Address) is Vector3 point)
                {
                    // Resetting the wait means only unbroken stretches without a followed point
                    // count towards the PendingSeconds drop.
                    placed.Waited = 0d;
                    placed.Node.GlobalPosition = point + GameFx.GuestToGodot(new Vector3(request.OffsetX, request.OffsetY, request.OffsetZ));
                }
                else if ((placed.Waited += delta) >= PendingSeconds)
                {
                    _done.Add(id);
                }
            }
        }
        foreach (uint id in _done)
        {
            Remove(id);
        }
    }

    /// Builds the light's node and mounts it; anything but [Ok] leaves the light waiting.
    private static Engine_FxPlayer.Placing TryPlace(Placed placed)
    {
        Request request = placed.Request;
        string nodeName = "ModLight_" + request.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Light3D light = request.IsSpot
            ? (Light3D)MakeSpotNode(nodeName, new Color(request.R, request.G, request.B, 1f), request.Energy, request.Range, request.Flicker, request.Cone, request.Attenuation)
            : MakeNode(nodeName, new Color(request.R, request.G, request.B, 1f), request.Energy, request.Range, request.Flicker);
        Engine_FxPlayer.Placing result = Engine_FxPlayer.Mount(light, request.Entity != 0u, placed.Address,
            new Vector3(request.X, request.Y, request.Z), request.At,
            new Vector3(request.OffsetX, request.OffsetY, request.OffsetZ),
            "ModLightHook_" + request.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            out placed.Hook, out placed.Follows);
        if (result != Engine_FxPlayer.Placing.Placed)
        {
            // A node that never got mounted is freed here, and Node stays null so the light still
            // reads as pending.
            light.QueueFree();
            return result;
        }
        // A spot light turns to the request's direction within its local transform.
        if (request.IsSpot)
        {
            // Multiplying on the right applies the turn inside whatever transform the mount gave
            // the light.
            light.Transform = light.Transform * SpotLocal(request.Direction);
        }
        placed.Node = light;
        return result;
    }

    /// A guest mod light as a spot light: cone-shaped, never a shadow caster.
    public static Engine_ModSpotLight MakeSpotNode(string name, Color colour, float energy, float range, float flicker, float cone, float attenuation)
    {
        // Example: a range of 250 becomes 100, while 0, a negative value or NaN becomes 6.
        float radius = float.IsFinite(range) && range > 0f ? Math.Min(range, MaxRange) : DefaultRange;
        // A missing, negative or NaN energy gives 0, and AppendClassic skips such lights.
        float brightness = float.IsFinite(energy) && energy > 0f ? energy : 0f;
        return new Engine_ModSpotLight
        {
            Name = name,
            LightColor = new Color(Math.Max(colour.R, 0f), Math.Max(colour.G, 0f), Math.Max(colour.B, 0f), 1f),
            LightEnergy = brightness,
            BaseEnergy = brightness,
            Flicker = float.IsFinite(flicker) ? Math.Clamp(flicker, 0f, 1f) : 0f,
            SpotRange = radius,
            SpotAttenuation = 1f,
            SpotAngle = ConeDegrees(cone),
            SpotAngleAttenuation = float.IsFinite(attenuation) && attenuation > 0f ? attenuation : 1f,
            LightVolumetricFogEnergy = 0f,
            ShadowEnabled = false,
            // A scene that begins in the classic material starts the light unseen.
            Visible = !Engine_ClassicMaterial.Active,
        };
    }

    /// The cone a request asks for, in degrees, capped at [MaxCone]; zero when it asks for none.
    public static float ConeDegrees(float cone)
    {
        // Example: 120 becomes 89, while -5 or NaN becomes 0, which means no cone.
        return float.IsFinite(cone) && cone > 0f ? Math.Min(cone, MaxCone) : 0f;
    }

    /// The local transform that turns a light towards a guest direction; identity when there is none.
    public static Transform3D SpotLocal(Vector3 guestDirection)
    {
        Vector3 godot = new(guestDirection.X, guestDirection.Z, guestDirection.Y);
        // A zero or near-zero direction has nothing to look along, so the light keeps its mounted
        // orientation.
        if (godot.LengthSquared() <= 1e-8f)
        {
            return Transform3D.Identity;
        }
        godot = godot.Normalized();
        // Near vertical the direction is almost parallel to Up, which leaves LookingAt without a
        // usable up axis, so Right is used instead.
        Vector3 up = Math.Abs(godot.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up;
        return new Transform3D(Basis.LookingAt(godot, up), Vector3.Zero);
    }

    /// The guest direction a spot light currently shines along, from the node's own world orientation.
    public static Vector3 ShineDirection(Node3D node)
    {
        Vector3 godot = GodotToGuest(node.GlobalBasis * Vector3.Forward);
        // Written as a negated comparison so a NaN length also yields zero instead of a NaN
        // direction.
        return !(godot.LengthSquared() > 1e-12f) ? Vector3.Zero : godot.Normalized();
    }

    /// The node a mod light becomes: an omni light, never a shadow caster, hidden while
    /// the classic material is in use.
    public static Engine_FxRecipeLight MakeNode(string name, Color colour, float energy, float range, float flicker)
    {
        // The range falls back to the default one when it is not a number a light can use.
        float radius = float.IsFinite(range) && range > 0f ? Math.Min(range, MaxRange) : DefaultRange;
        float brightness = float.IsFinite(energy) && energy > 0f ? energy : 0f;
        return new Engine_FxRecipeLight
        {
            Name = name,
            LightColor = new Color(Math.Max(colour.R, 0f), Math.Max(colour.G, 0f), Math.Max(colour.B, 0f), 1f),
            LightEnergy = brightness,
            BaseEnergy = brightness,
            Flicker = float.IsFinite(flicker) ? Math.Clamp(flicker, 0f, 1f) : 0f,
            OmniRange = radius,
            OmniAttenuation = 1f,
            ShadowEnabled = false,
            // A scene that begins in the classic material starts the light unseen.
            Visible = !Engine_ClassicMaterial.Active,
        };
    }

    /// Appends the attached mod lights to a classic mesh's point-light list, one light each,
    /// up to [MaxClassicLights] - returns how many were appended.
    public static int AppendClassic(List<Engine_ClassicLights.Light> lights, int firstIndex)
    {
        int index = firstIndex;
        foreach (Placed placed in _lights.Values)
        {
            // At most MaxClassicLights are appended per call, counted from firstIndex, so a call
            // starting at 128 fills indices 128 to 159 at most.
            if (index - firstIndex >= MaxClassicLights)
            {
                break;
            }
            if (placed.Node is not { } node || !GodotObject.IsInstanceValid(node) || !node.IsInsideTree())
            {
                continue;
            }
            // Range is read back from the node because the node holds the clamped value, not the
            // raw request value.
            float range = node is OmniLight3D omni ? omni.OmniRange
                : node is SpotLight3D spot ? spot.SpotRange
                : 0f;
            if (range <= 0f || node.LightEnergy <= 0f)
            {
                continue;
            }
            bool isSpot = node is SpotLight3D;
            Request request = placed.Request;
            lights.Add(new Engine_ClassicLights.Light(
                GodotToGuest(node.GlobalPosition),
                range,
                new Vector3(request.R, request.G, request.B),
                node.LightEnergy,
                isSpot ? ShineDirection(node) : Vector3.Zero,
                isSpot ? 9 : 8,
                range,
                isSpot ? Mathf.DegToRad(ConeDegrees(request.Cone)) : 0f,
                1f,
                0,
                0u,
                index++,
                0f));
        }
        // This is the number of lights appended, not the next free index.
        return index - firstIndex;
    }

    /// A Godot-space point as the kernel's lights carry it: guest space mirrors the X axis and swaps Z and Y.
    public static Vector3 GodotToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);

    private static void Free(Placed placed)
    {
        // Only one of hook or light is queued for freeing, and the hook is tried first.
        if (placed.Hook != null && GodotObject.IsInstanceValid(placed.Hook))
        {
            placed.Hook.QueueFree();
        }
        else if (placed.Node != null && GodotObject.IsInstanceValid(placed.Node))
        {
            placed.Node.QueueFree();
        }
        // Clearing these puts the entry back into the pending state Pump checks for.
        placed.Hook = null;
        placed.Node = null;
        placed.Follows = false;
    }

    /// One mod light: its request, its node and how it is attached.
    private sealed class Placed
    {
        public Request Request;
        public Light3D? Node;
        public BoneAttachment3D? Hook;
        public uint Address;
        public bool Follows;
        public double Waited;
    }
}
