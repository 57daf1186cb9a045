/*
 * Reads mod effect requests and plays them, either as Godot nodes in the scene or as commands to
 * the guest. Field strings enter through Handle, which sends ride notes, light requests and
 * play/stop requests to their own paths. Each play becomes a Played record keyed by its id.
 * TryPlace either posts a guest command (classic material active) or builds a FableFx node and
 * lets Mount hang it at a point, on an entity, on a helper bone or on a followed point. Pump must
 * run every frame with the frame delta: it advances the shared clock, retries records still
 * waiting, moves following nodes and stops records that expired or lost their node.
 * BeginLiveEffects and NoteLiveEffect fill two swapped maps of live effects per entity, which
 * FollowPoint and Binds then read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Mods;

namespace Peldelix.Fx;

/// <summary>
///   Effects requested by mods: each request is played either in the scene (placed at a
///   point, on an entity's node or at one of its helpers) or, with the classic material
///   active, handed to the guest as a command. Running effects are kept by id until they
///   are stopped, expire or lose what they were placed on.
/// </summary>
public static class Engine_FxPlayer
{
    public const int RequestKind = 1001;
    /// <summary>
    /// Ids handed out by Play run from FirstHostId through LastHostId inclusive, then wrap back to
    /// FirstHostId.
    /// </summary>
    public const uint FirstHostId = 0x800000u;
    private const uint LastHostId = 0xFFFFFFu;
    /// <summary>
    /// How long a record may wait for its entity node, effect feed or follow point before it is
    /// dropped.
    /// </summary>
    private const double PendingSeconds = 2d;
    /// <summary>
    /// Lifetime cap for non-looping effects that have no duration.
    /// </summary>
    private const double OneShotLimitSeconds = 60d;
    /// <summary>
    /// A ride note counts only while it is at most this many clock seconds old.
    /// </summary>
    public const double RideSeconds = 3d;

    /// <summary>
    /// Sum of the deltas passed to Pump; used to stamp and age ride notes.
    /// </summary>
    private static double _clock;

    private static readonly Dictionary<uint, Played> _played = new Dictionary<uint, Played>();
    /// <summary>
    /// Case-insensitive, so each unknown effect name is warned about once, whatever its casing.
    /// </summary>
    private static readonly HashSet<string> _unknownWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _unknownHelperWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static uint _nextHostId = FirstHostId;
    /// <summary>
    /// Scratch list of ids to remove, filled while a dictionary is walked and applied afterwards,
    /// because the dictionary cannot change during the walk.
    /// </summary>
    private static readonly List<uint> _done = new List<uint>();
    /// <summary>
    /// Effect id mapped to the entity it rides and the clock time of the note.
    /// </summary>
    private static readonly Dictionary<uint, (uint On, double At)> _rides = new Dictionary<uint, (uint On, double At)>();
    /// <summary>
    /// Double buffer: _ownedBuilding is filled during the current pass, and _owned keeps the
    /// previous pass; BeginLiveEffects swaps them.
    /// </summary>
    private static Dictionary<uint, FableFx> _ownedBuilding = new Dictionary<uint, FableFx>();
    private static Dictionary<uint, FableFx> _owned = new Dictionary<uint, FableFx>();
    /// <summary>
    /// Scratch list reused by Binds so that no list is allocated per call.
    /// </summary>
    private static readonly List<PlayAt> _plays = new List<PlayAt>();

    /// <summary>
    /// Returns null unless op is "play" or "stop", id is in 1..uint.MaxValue and a play has a name.
    /// Missing fields fall back to scale 1, white tint, intensity 1 and looping on.
    /// </summary>
    public static Request? ParseRequest(string fields)
    {
        var values = new Dictionary<string, object>(StringComparer.Ordinal);

        string Text(string key) => values.TryGetValue(key, out object value) && value is string text ? text : string.Empty;

        // Converts long, double or bool field values to double (true gives 1); any other type
        // gives the fallback.
        double Whole(string key, double fallback = 0d)
        {
            if (!values.TryGetValue(key, out object value))
                return fallback;
            return value switch
            {
                long l => l,
                double d => d,
                bool b => b ? 1d : 0d,
                _ => fallback,
            };
        }

        float Number(string key, float fallback) => (float)Whole(key, fallback);

        foreach (var (key, value) in PeldelixHost.ParseFieldsPlain(fields))
            values[key] = value;

        string op = Text("op");
        double rawId = Whole("id");
        // A fractional id such as 3.7 truncates to 3; zero, negative or too-large values become 0,
        // and the request is rejected.
        uint id = rawId > 0d && rawId <= uint.MaxValue ? (uint)rawId : 0u;
        if (id == 0u || (op != "play" && op != "stop"))
            return null;

        string name = Text("name");
        if (op == "play" && name.Length == 0)
            return null;

        // An entity outside 1..uint.MaxValue becomes 0, which means the effect is placed at the
        // point instead of on an entity.
        double entity = Whole("entity");
        return new Request(
            op, id, name,
            Number("x", 0f), Number("y", 0f), Number("z", 0f),
            entity > 0d && entity <= uint.MaxValue ? (uint)entity : 0u,
            Math.Max(0f, Number("duration", 0f)),
            Number("scale", 1f),
            Number("r", 1f), Number("g", 1f), Number("b", 1f),
            Number("intensity", 1f),
            Number("loop", 1f) != 0f,
            Number("ox", 0f), Number("oy", 0f), Number("oz", 0f),
            Text("at").Trim());
    }

    /// <summary>
    /// Builds a space-separated guest command. The "R" format with the invariant culture keeps
    /// floats round-trippable and independent of locale; the hash is written as 0x plus eight
    /// uppercase hex digits, so hash 26 gives 0x0000001A. A scale of 0.0001 or less becomes 1, and
    /// negative colour channels are clamped to 0.
    /// </summary>
    public static string GuestPlayCommand(Request r, uint hash)
    {
        static string N(float v) => v.ToString("R", CultureInfo.InvariantCulture);

        return string.Join(' ', new[]
        {
            "fx_play",
            r.Id.ToString(CultureInfo.InvariantCulture),
            $"0x{hash:X8}",
            N(r.X), N(r.Y), N(r.Z),
            r.Entity.ToString(CultureInfo.InvariantCulture),
            N(r.OffsetX), N(r.OffsetY), N(r.OffsetZ),
            N(r.Scale > 0.0001f ? r.Scale : 1f),
            N(r.Intensity),
            r.Loop ? "1" : "0",
            N(Math.Max(r.R, 0f)), N(Math.Max(r.G, 0f)), N(Math.Max(r.B, 0f)),
        });
    }

    public static string GuestStopCommand(uint id) => "fx_stop " + id.ToString(CultureInfo.InvariantCulture);

    public static int Count => _played.Count;

    /// <summary>
    /// Accepts only op "ride" with fx and on both in 1..uint.MaxValue; the negated comparisons also
    /// reject NaN.
    /// </summary>
    public static Ride? ParseRide(string fields)
    {
        string op = string.Empty;
        double fx = 0d;
        double on = 0d;
        foreach (var (key, value) in PeldelixHost.ParseFieldsPlain(fields))
        {
            switch (key)
            {
                case "op":
                    op = value as string ?? string.Empty;
                    break;
                case "fx":
                    fx = value switch { long l => l, double d => d, _ => 0d };
                    break;
                case "on":
                    on = value switch { long l => l, double d => d, _ => 0d };
                    break;
            }
        }

        if (op != "ride" || !(fx > 0d) || !(fx <= uint.MaxValue) || !(on > 0d) || !(on <= uint.MaxValue))
            return null;
        return new Ride((uint)fx, (uint)on);
    }

    /// <summary>
    /// Returns the entity an effect rides only while the note is fresh. For a note made at clock 10
    /// it answers up to clock 13 and gives 0 afterwards.
    /// </summary>
    public static uint RideOf(uint effect)
    {
        if (effect == 0u || !_rides.TryGetValue(effect, out var ride) || !(_clock - ride.At <= RideSeconds))
            return 0u;
        return ride.On;
    }

    /// <summary>
    /// The order matters: ride notes are checked first, then light requests, and only then play or
    /// stop. A stop for an unknown id does nothing.
    /// </summary>
    public static void Handle(string fields)
    {
        if (ParseRide(fields) is Ride ride)
        {
            _rides[ride.Fx] = (ride.On, _clock);
            return;
        }

        if (Engine_ModLights.IsLightRequest(fields))
        {
            Engine_ModLights.Handle(fields);
            return;
        }

        if (ParseRequest(fields) is not Request request)
        {
            GD.PushWarning("[mods] fx: a request the host does not read: " + fields);
            return;
        }

        if (request.IsPlay)
            Start(request);
        else
            Stop(request.Id);
    }

    /// <summary>
    /// Checks the name up front so the caller gets 0 for an unknown effect. Without a shared bank
    /// the check is skipped. The id is returned even when placement is still waiting.
    /// </summary>
    public static uint Play(string name, Vector3 guestPosition, uint entity, float duration, float scale, Color tint, float intensity, bool loop, Vector3 offset, string at = "")
    {
        FxBank bank = FableFx.SharedBank();
        if (bank != null && Engine_BnkFxLoader.Resolve(bank, name) == null)
        {
            GD.PushWarning("[mods] fx: play_fx: no effect '" + name + "' in the bank or the mods' effects");
            return 0u;
        }

        uint id = _nextHostId;
        // After LastHostId the counter wraps, so a reused id that is still playing gets replaced
        // by Start.
        _nextHostId = _nextHostId >= LastHostId ? FirstHostId : _nextHostId + 1u;
        Start(new Request("play", id, name, guestPosition.X, guestPosition.Y, guestPosition.Z, entity,
            Math.Max(0f, duration), scale, tint.R, tint.G, tint.B, intensity, loop,
            offset.X, offset.Y, offset.Z, (at ?? string.Empty).Trim()));
        return id;
    }

    /// <summary>
    /// Returns false for ids that are not playing.
    /// </summary>
    public static bool Stop(uint id)
    {
        if (!_played.Remove(id, out Played played))
            return false;
        Free(played);
        return true;
    }

    public static void StopAll()
    {
        foreach (Played played in _played.Values)
            Free(played);
        _played.Clear();
    }

    /// <summary>
    /// A play with an id already in use frees the old record first. The new record is stored before
    /// TryPlace so that a Waiting result leaves it for Pump to retry; only Unknown removes it.
    /// </summary>
    private static void Start(Request request)
    {
        if (_played.Remove(request.Id, out Played previous))
            Free(previous);

        var played = new Played
        {
            Request = request,
            Hash = Engine_FxEffectJson.HashOf(request.Name),
            Address = request.Entity != 0u ? HostBridge.ModHandleAddress(request.Entity) : 0u,
        };
        _played[request.Id] = played;
        if (TryPlace(played) == Placing.Unknown)
            _played.Remove(request.Id);
    }

    /// <summary>
    /// Ride notes are pruned only when more than 512 have piled up; older ones stay meanwhile, but
    /// RideOf ignores them.
    /// </summary>
    public static void Pump(double delta)
    {
        _clock += delta;

        if (_rides.Count > 512)
        {
            _done.Clear();
            foreach (var (fx, (_, at)) in _rides)
            {
                if (_clock - at > RideSeconds)
                    _done.Add(fx);
            }
            foreach (uint fx in _done)
                _rides.Remove(fx);
        }

        _done.Clear();
        foreach (var (id, played) in _played)
        {
            // Guest-played records only age. Without a duration, a non-looping one is stopped
            // after 60 s, since the host cannot see the guest's effect end.
            if (played.Guest)
            {
                played.Age += delta;
                Request request = played.Request;
                if (request.Duration > 0f ? played.Age >= request.Duration : !request.Loop && played.Age >= OneShotLimitSeconds)
                    _done.Add(id);
            }
            else if (played.Node == null)
            {
                played.Waited += delta;
                Placing placing = TryPlace(played);
                if (placing == Placing.Unknown)
                {
                    _done.Add(id);
                }
                else if (placing == Placing.Waiting && played.Waited >= PendingSeconds)
                {
                    GD.PushWarning(played.Request.Entity != 0u
                        ? $"[mods] fx: '{played.Request.Name}' (id {id}) dropped: entity handle {played.Request.Entity} has no drawn node"
                        : $"[mods] fx: '{played.Request.Name}' (id {id}) dropped: no effect feed in the tree");
                    _done.Add(id);
                }
            }
            else if (!GodotObject.IsInstanceValid(played.Node) || !played.Node.IsInsideTree())
            {
                _done.Add(id);
            }
            else
            {
                // A following effect whose entity has gained a drawn node is rebuilt on that node.
                // If the new placement waits, the record is left with no node and is retried next
                // Pump.
                if (played.Follows)
                {
                    var drawn = GameEntities.Current?.NodeFor(played.Address);
                    if (drawn != null && GodotObject.IsInstanceValid(drawn) && drawn.IsInsideTree())
                    {
                        played.Node.QueueFree();
                        played.Node = null;
                        played.Follows = false;
                        if (TryPlace(played) == Placing.Unknown)
                            _done.Add(id);
                        continue;
                    }
                }

                if (played.Follows)
                {
                    // Finding the point again resets the wait, so only PendingSeconds without a
                    // break drops the record.
                    if (FollowPoint(played.Address) is Vector3 point)
                    {
                        played.Waited = 0d;
                        played.Node.GlobalPosition = point + GameFx.GuestToGodot(new Vector3(played.Request.OffsetX, played.Request.OffsetY, played.Request.OffsetZ));
                    }
                    else if ((played.Waited += delta) >= PendingSeconds)
                    {
                        _done.Add(id);
                        continue;
                    }
                }

                played.Age += delta;
                Request request = played.Request;
                // With a duration, the record expires at that age. Otherwise a non-looping effect
                // stops once it is at least 0.5 s old and either DebugAlive reports 0 or it
                // reaches 60 s. Looping effects without a duration run until stopped.
                if (request.Duration > 0f
                        ? played.Age >= request.Duration
                        : !request.Loop && played.Age >= 0.5 && (played.Node.DebugAlive == 0 || played.Age >= OneShotLimitSeconds))
                    _done.Add(id);
            }
        }

        // Removal happens after the loop because Stop changes _played.
        foreach (uint id in _done)
            Stop(id);
    }

    /// <summary>
    /// Returns Unknown for a name the bank cannot resolve (warned once per name), Waiting when
    /// there is nowhere to put the effect yet, and Placed otherwise.
    /// </summary>
    private static Placing TryPlace(Played played)
    {
        Request request = played.Request;
        FxBank bank = FableFx.SharedBank();
        if (bank != null && Engine_BnkFxLoader.Resolve(bank, request.Name) == null)
        {
            if (_unknownWarned.Add(request.Name))
                GD.PushWarning("[mods] fx: play_fx: no effect '" + request.Name + "' in the bank or the mods' effects");
            return Placing.Unknown;
        }

        if (Engine_ClassicMaterial.Active)
        {
            // The guest command carries no helper name, so the helper is turned into a plain
            // offset here. If the helper is not found while the entity is still undrawn, the
            // request waits. Once the node exists or PendingSeconds run out, the command goes out
            // with the request's own offset.
            if (request.At.Length != 0 && request.Entity != 0u)
            {
                if (ClassicHelperOffset(played) is Vector3 offset)
                    request = request with { OffsetX = offset.X, OffsetY = offset.Y, OffsetZ = offset.Z, At = string.Empty };
                else if (GameEntities.Current?.NodeFor(played.Address) == null && played.Waited < PendingSeconds)
                    return Placing.Waiting;
            }

            HostBridge.PostModCommand(GuestPlayCommand(request, Engine_FxEffectJson.HashOf(request.Name)));
            played.Guest = true;
            return Placing.Placed;
        }

        // The node is named ModFx_ plus the id, and its hook ModFxHook_ plus the id, so different
        // records do not clash.
        string id = request.Id.ToString(CultureInfo.InvariantCulture);
        FableFx node = Make("ModFx_" + id, request.Name, request.Scale, new Color(request.R, request.G, request.B, 1f), request.Intensity, request.Loop, true, null);
        Placing placing = Mount(node, request.Entity != 0u, played.Address,
            new Vector3(request.X, request.Y, request.Z), request.At,
            new Vector3(request.OffsetX, request.OffsetY, request.OffsetZ),
            "ModFxHook_" + id, out played.Hook, out played.Follows);
        // Hook and Follows are written through out parameters even on failure; the unused node is
        // queued for freeing.
        if (placing != Placing.Placed)
        {
            node.QueueFree();
            return placing;
        }

        played.Node = node;
        return Placing.Placed;
    }

    /// <summary>
    /// Places node and reports Placed or Waiting. For an entity it uses the drawn node, or, when
    /// there is none, the followed point under the effect feed, with follows set. A point effect
    /// goes under the effect feed at that point.
    /// </summary>
    public static Placing Mount(Node3D node, bool onEntity, uint address, Vector3 point, string at, Vector3 offset, string hookName, out BoneAttachment3D hook, out bool follows)
    {
        hook = null;
        follows = false;
        Node3D parent;
        Transform3D frame;

        if (onEntity)
        {
            parent = address == 0u ? null : GameEntities.Current?.NodeFor(address);
            Vector3? origin = parent?.GlobalPosition;
            if (parent == null && address != 0u && FollowPoint(address) is Vector3 followed)
            {
                parent = GameFx.Current;
                origin = followed;
                follows = true;
            }

            if (!follows && parent != null && GodotObject.IsInstanceValid(parent) && parent.IsInsideTree())
            {
                // With a helper, the node goes under a BoneAttachment3D on the skeleton when the
                // helper has a bone. Otherwise it goes straight under the entity node, using the
                // helper's mount transform plus the offset.
                if (at.Length != 0)
                {
                    GameEntities entities = GameEntities.Current;
                    if (entities != null && entities.TryHelper(address, at, out Skeleton3D skeleton, out int bone, out Transform3D mount, out _))
                    {
                        if (skeleton != null && bone >= 0)
                        {
                            hook = new BoneAttachment3D { Name = hookName, BoneIdx = bone };
                            skeleton.AddChild(hook);
                            hook.AddChild(node);
                        }
                        else
                        {
                            parent.AddChild(node);
                        }
                        node.Transform = AtHelperLocal(mount, offset);
                        return Placing.Placed;
                    }
                }

                // An unknown helper warns once per helper name and falls back to the entity's own
                // frame.
                if (at.Length != 0 && _unknownHelperWarned.Add(at))
                    GD.PushWarning($"[mods] fx: play_fx_on: no helper '{at}' on the model of entity {address:X8}; the entity's own frame is used");
                parent.AddChild(node);
                node.Transform = InEntityLocal(offset);
                return Placing.Placed;
            }

            // Only the basis of the unrotated frame is used; the offset is converted to Godot axes
            // and added to the followed point. With no origin the frame stays default, and the
            // parent check below returns Waiting.
            frame = origin is Vector3 where
                ? new Transform3D(GameFx.UnrotatedAt(Vector3.Zero).Basis, where + GameFx.GuestToGodot(offset))
                : default;
        }
        else
        {
            parent = GameFx.Current;
            frame = GameFx.UnrotatedAt(point);
        }

        if (parent == null || !GodotObject.IsInstanceValid(parent) || !parent.IsInsideTree())
        {
            // follows is cleared so that a Waiting result never leaves the caller thinking the
            // node follows.
            follows = false;
            return Placing.Waiting;
        }

        parent.AddChild(node);
        node.GlobalTransform = frame;
        return Placing.Placed;
    }

    public static Vector3? FollowedPoint(uint address) => FollowPoint(address);

    /// <summary>
    /// Places the converted offset in the frame of a drawn basis and origin.
    /// </summary>
    public static Transform3D InEntityFrame(Basis drawn, Vector3 origin, Vector3 guestOffset)
        => new Transform3D(drawn, origin) * InEntityLocal(guestOffset);

    /// <summary>
    /// Maps guest offset (x, y, z) to local (x, z, -y), so guest (1, 2, 3) becomes (1, 3, -2). The
    /// basis columns are Right, Up and Forward, which flips local Z.
    /// </summary>
    public static Transform3D InEntityLocal(Vector3 guestOffset)
        => new Transform3D(new Basis(Vector3.Right, Vector3.Up, Vector3.Forward), new Vector3(guestOffset.X, guestOffset.Z, -guestOffset.Y));

    public static Transform3D AtHelperLocal(Transform3D mount, Vector3 guestOffset)
        => mount * InEntityLocal(guestOffset);

    /// <summary>
    /// Turns the helper's rest transform into game space, rotates the guest offset by its basis and
    /// adds its origin. The result is in guest coordinates, ready to be sent as a plain offset.
    /// </summary>
    public static Vector3 ClassicHelperOffset(Transform3D rest, Vector3 guestOffset)
    {
        Transform3D game = Engine_GmdSkeleton.ToGameSpace(rest);
        return game.Origin + game.Basis * guestOffset;
    }

    /// <summary>
    /// Returns null when there are no entities or the helper is missing. The warning fires only
    /// once the entity is drawn, so a model that is still loading causes no warning, and only once
    /// per helper name.
    /// </summary>
    private static Vector3? ClassicHelperOffset(Played played)
    {
        Request request = played.Request;
        GameEntities entities = GameEntities.Current;
        if (entities == null)
            return null;

        if (!entities.TryHelper(played.Address, request.At, out _, out _, out _, out Transform3D rest))
        {
            if (entities.NodeFor(played.Address) != null && _unknownHelperWarned.Add(request.At))
                GD.PushWarning($"[mods] fx: play_fx_on: no helper '{request.At}' on the model of entity {played.Address:X8}; the entity's own frame is used");
            return null;
        }

        return ClassicHelperOffset(rest, new Vector3(request.OffsetX, request.OffsetY, request.OffsetZ));
    }

    /// <summary>
    /// Call once at the start of each pass, before NoteLiveEffect: the map just built becomes the
    /// previous one, and the old previous map is cleared and reused.
    /// </summary>
    public static void BeginLiveEffects()
    {
        (_owned, _ownedBuilding) = (_ownedBuilding, _owned);
        _ownedBuilding.Clear();
    }

    /// <summary>
    /// Records node for the owner, the attached entity and whatever their ride notes point to; zero
    /// entities are skipped.
    /// </summary>
    public static void NoteLiveEffect(FableFx node, uint owner, uint attached, uint handle = 0u)
    {
        void Note(uint entity, FableFx effect)
        {
            if (entity == 0u)
                return;
            // An entity keeps the same effect it had last pass, even over a newer one added
            // earlier this pass. Otherwise the first effect noted for it this pass wins.
            if (_owned.TryGetValue(entity, out FableFx known) && known == effect)
            {
                _ownedBuilding[entity] = effect;
                return;
            }
            _ownedBuilding.TryAdd(entity, effect);
        }

        Note(owner, node);
        if (attached != owner)
            Note(attached, node);
        Note(RideOf(owner), node);
        Note(RideOf(handle), node);
    }

    /// <summary>
    /// Prefers a live effect's position from this pass, then from the last, and falls back to the
    /// entity's guest position converted to Godot. Returns null when neither is known.
    /// </summary>
    private static Vector3? FollowPoint(uint address)
    {
        if ((_ownedBuilding.TryGetValue(address, out FableFx effect) || _owned.TryGetValue(address, out effect))
            && GodotObject.IsInstanceValid(effect) && effect.IsInsideTree())
            return effect.GlobalPosition;

        if (!GameEntities.TryGuestPosition(address, out Vector3 guest))
            return null;
        return GameFx.GuestToGodot(guest);
    }

    /// <summary>
    /// Linear scan over the played records; hash 0 never counts as playing.
    /// </summary>
    public static bool IsPlaying(uint hash)
    {
        if (hash == 0u)
            return false;
        foreach (Played played in _played.Values)
        {
            if (played.Hash == hash)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Matching happens in three steps. First, a play with the same hash on one of the entities
    /// wins, first in list order. If claimed, nothing else may match. If any play sits on one of
    /// these entities, with another hash, 0 is returned. Otherwise the nearest play with the same
    /// hash within radius wins.
    /// </summary>
    public static uint Bind(uint hash, ReadOnlySpan<uint> entities, bool claimed, IReadOnlyList<PlayAt> plays, float radius)
    {
        foreach (PlayAt play in plays)
        {
            if (play.Hash == hash && Holds(entities, play.Address))
                return play.Id;
        }

        if (claimed)
            return 0u;

        foreach (PlayAt play in plays)
        {
            if (Holds(entities, play.Address))
                return 0u;
        }

        uint nearest = 0u;
        // Distances are compared squared. With radius 2 the limit is 4, so plays at 3 and 2.25
        // lead to the 2.25 one. A NaN distance fails every comparison and never matches.
        float best = radius * radius;
        foreach (PlayAt play in plays)
        {
            if (play.Hash == hash && play.DistanceSquared <= best)
            {
                best = play.DistanceSquared;
                nearest = play.Id;
            }
        }
        return nearest;
    }

    public static bool Binds(uint hash, uint owner, uint attached, uint handle, Vector3 at, float radius, out uint id)
    {
        uint ownerRide = RideOf(owner);
        uint handleRide = RideOf(handle);
        // The owner is replaced by the entity it rides, if any. A zero entry is harmless, since
        // Holds never matches address 0.
        Span<uint> entities = stackalloc uint[] { ownerRide != 0u ? ownerRide : owner, attached, handleRide };

        _plays.Clear();
        foreach (var (playId, played) in _played)
        {
            // Only records with the same hash get a distance: from the node, else the requested
            // point for point effects, else the entity's guest position.
            float distanceSquared = float.NaN;
            if (played.Hash == hash)
            {
                FableFx node = played.Node;
                Vector3? position;
                if (node != null && GodotObject.IsInstanceValid(node) && node.IsInsideTree())
                    position = node.GlobalPosition;
                else if (played.Address == 0u)
                    position = GameFx.GuestToGodot(new Vector3(played.Request.X, played.Request.Y, played.Request.Z));
                else if (GameEntities.TryGuestPosition(played.Address, out Vector3 guest))
                    position = GameFx.GuestToGodot(guest);
                else
                    position = null;

                distanceSquared = position is Vector3 p ? p.DistanceSquaredTo(at) : float.NaN;
            }
            _plays.Add(new PlayAt(playId, played.Hash, played.Address, distanceSquared));
        }

        // A ride note on the owner or the handle counts as a claim, which turns off the proximity
        // fallback in Bind.
        id = Bind(hash, entities, ownerRide != 0u || handleRide != 0u, _plays, radius);
        return id != 0u;
    }

    /// <summary>
    /// A given bank is used for the lookup and as the node's override. An unknown name returns null
    /// and shares the once-per-name warning set with mod plays.
    /// </summary>
    public static FableFx Attach(Node3D parent, string name, Vector3 local, float scale = 1f, Color? tint = null, float intensity = 1f, bool loop = true, bool playing = true, string nodeName = "", FxBank bank = null)
    {
        FxBank lookup = bank ?? FableFx.SharedBank();
        if (lookup != null && Engine_BnkFxLoader.Resolve(lookup, name) == null)
        {
            if (_unknownWarned.Add(name))
                GD.PushWarning("[fx] attach: no effect '" + name + "' in the bank or the mods' effects");
            return null;
        }

        FableFx fx = Make(nodeName.Length != 0 ? nodeName : "Fx_" + name, name, scale, tint ?? Colors.White, intensity, loop, playing, bank);
        // The local position is set before AddChild, so it applies relative to parent.
        fx.Position = local;
        parent.AddChild(fx);
        return fx;
    }

    private static FableFx Make(string nodeName, string name, float scale, Color tint, float intensity, bool loop, bool playing, FxBank bank)
    {
        var fx = new FableFx
        {
            Name = nodeName,
            EffectName = name,
            Loop = loop,
            EffectScale = scale > 0.0001f ? scale : 1f,
            Tint = tint,
            Intensity = intensity,
            Playing = playing,
        };
        // BankOverride is set only when a bank is given, so other nodes keep the shared bank.
        if (bank != null)
            fx.BankOverride = bank;
        return fx;
    }

    /// <summary>
    /// A guest play gets a stop command. The hook is freed in preference to the node because the
    /// node is its child and goes with it.
    /// </summary>
    private static void Free(Played played)
    {
        if (played.Guest)
        {
            HostBridge.PostModCommand(GuestStopCommand(played.Request.Id));
            played.Guest = false;
        }

        if (played.Hook != null && GodotObject.IsInstanceValid(played.Hook))
            played.Hook.QueueFree();
        else if (played.Node != null && GodotObject.IsInstanceValid(played.Node))
            played.Node.QueueFree();

        played.Hook = null;
        played.Node = null;
    }

    /// <summary>
    /// Address 0 never matches, so point effects are never bound by entity.
    /// </summary>
    internal static bool Holds(ReadOnlySpan<uint> entities, uint address)
    {
        if (address == 0u)
            return false;
        foreach (uint entity in entities)
        {
            if (entity == address)
                return true;
        }
        return false;
    }

    /// <summary>
    /// At names a helper on the entity's model; empty means the entity's own frame.
    /// </summary>
    public readonly record struct Request(
        string Op, uint Id, string Name,
        float X, float Y, float Z,
        uint Entity, float Duration, float Scale,
        float R, float G, float B,
        float Intensity, bool Loop,
        float OffsetX, float OffsetY, float OffsetZ,
        string At = "")
    {
        public bool IsPlay => Op == "play";
    }

    /// <summary>
    /// Mutable per-play state owned by _played. Age counts play time, and Waited counts time spent
    /// without a placement or follow point.
    /// </summary>
    private sealed class Played
    {
        public Request Request;
        public FableFx Node;
        public uint Hash;
        public uint Address;
        public bool Follows;
        public bool Guest;
        public BoneAttachment3D Hook;
        public double Age;
        public double Waited;
    }

    public readonly record struct Ride(uint Fx, uint On);

    public readonly record struct PlayAt(uint Id, uint Hash, uint Address, float DistanceSquared);

    /// <summary>
    /// Placed keeps the record, Waiting leaves it for Pump to retry until PendingSeconds, and
    /// Unknown drops it.
    /// </summary>
    public enum Placing
    {
        Placed = 0,
        Waiting = 1,
        Unknown = 2,
    }
}
